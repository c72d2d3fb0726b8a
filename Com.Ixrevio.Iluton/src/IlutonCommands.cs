using System;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// Commands on the lock pipe between the controller and the console. Their wire form is the GUID
    /// that each side draws per command and exchanges as SyncConnectData, keyed by these values.
    /// </summary>
    public enum IlutonLockControllerCommand
    {
        Locked,
        LockWorkStation,
        CheckInputLockWorkStation,
        ConnectPollPacket,
        ReceivedPacketInfo,
        Device_On_Working_State,
        Device_Stop_Working_State,
        Get_Device_State,
        Update_Judgment_Parameters,
        Update_Configuare_Tag,
        SetLogWorkDiary,
        GetIlutonTagConfiguare,
        SetIlutonTagConfiguare,
        GetIlutonUserConfiguare,
        GetIlutonTag,
        GetTagIDSelected,
        GetTagIDMain,
        GetSIDSelected,
        GetListSIDConfig,
        GetLogonState,
        GetWindowUser,
        SetWindowUser,
        DeleteWindowUser,
        GetUnlockDistance,
        SetUnlockDistance,
        GetTimeToLock,
        SetTimeToLock,
        GetStateLockWorkStation,
        GetPassword,
        StopController
    }

    /// <summary>
    /// Commands on the unlock pipe between the controller and the credential provider.
    /// </summary>
    public enum IlutonUnlockControllerCommand
    {
        Credential_Provider_Initialized,
        Credential_Provider_Ready,
        Credential_Provider_Release,
        GetIlutonUserConfiguare,
        GetSIDSelected,
        GetTagIDSelected,
        SetTagSelected,
        SetWindowUser,
        RequestUpdatePassword,
        Update_Configuare_Tag,
        Unlock,
        UnlockSuccessfully,
        UnlockFailed
    }

    /// <summary>
    /// The checks the monitor's scan reports back.
    /// </summary>
    public enum ScanElementsType
    {
        SCAN_ILUTON_CARD = 0
    }

    /// <summary>
    /// Commands to the dongle and its replies, as the first two bytes (big-endian) of a receiver packet.
    /// </summary>
    public enum IlutonReceiverCommand : UInt16
    {
        Reset = 0x0001,
        SetBaseAddress0 = 0x0002,
        SetBaseAddress1 = 0x0003,
        SetPrefixAddress0 = 0x0004,
        SetPrefixAddress1 = 0x0005,
        SetRxAddress = 0x0006,
        SetTxAddress = 0x0007,
        SetFrequency = 0x0008,
        SetTxPower = 0x0009,
        SetDataRate = 0x000A,
        SetPacketLength = 0x000B,
        StartRx = 0x000C,
        HeartBeat = 0x000D,

        DeviceReady = 0x0101,
        DeviceBaseAddress0Ready = 0x0102,
        DevicePrefixAddress0Ready = 0x0104,
        DeviceRxAddressReady = 0x0106,
        DeviceFrequencyReady = 0x0108,
        DeviceDataRateReady = 0x010A,
        DeviceRxReady = 0x010C,
        HeartBeatResponse = 0x010D,
        TagPacket = 0x0201,
        DeviceDisconnected = 0x0202
    }
}
