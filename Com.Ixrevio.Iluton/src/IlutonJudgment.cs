/*
 * Judges lock and unlock from signal-strength samples keyed by packet ID. AddRecord slides each
 * sample into a fixed-length window and pads skipped IDs with NaN. AdjudgeLock and AdjudgeUnlock
 * fit a least-squares line to the newest samples and compare its intercept with a quadratic of its
 * slope. UpdateParameter loads the coefficients and window lengths from IlutonConfiguare, and the
 * constructor needs them before it precomputes the index sums.
 */
using System;
using System.Collections.Generic;

namespace Com.Ixrevio.Iluton
{
    public class IlutonJudgment
    {

        private static IlutonLogger logger = IlutonLogger.GetLogger("IlutonJudgment");

        /// <summary>
        /// Window lengths for the lock and unlock fits. Each must not exceed RSSICount, or the fits
        /// index before the start of RSSISeries and throw.
        /// </summary>
        private int LockRecordBufferCount { get; set; }
        private int UnlockRecordBufferCount { get; set; }
        public int UnlockCounterDelay { get; private set; }
        public int LockCounterDelay { get; private set; }

        /// <summary>
        /// Sums of the fit positions 0..n-1 and of their squares. They are computed only once, in
        /// the constructor, from the counts UpdateParameter loaded then; for n = 5 they are 10 and
        /// 30.
        /// </summary>
        private double RecordLockSum { get; }
        private double RecordUnlockSum { get; }
        private double RecordLockSquaredSum { get; }
        private double RecordUnlockSquaredSum { get; }
        private int RSSICount { get; }
        /// <summary>
        /// Holds RSSICount samples, oldest at index 0 and newest at the end; NaN marks a missing
        /// packet.
        /// </summary>
        private List<double> RSSISeries { get; set; }

        private int packetCount = 0;
        private long CurrentPacketID = 0;

        private double aUnlock = 0;
        private double bUnlock = 0;
        private double cUnlock = 0;

        private double aLock = 0;
        private double bLock = 0;
        private double cLock = 0;

        public IlutonJudgment(int bufferSize)
        {
            RSSICount = bufferSize;
            
            UpdateParameter();

            for (int i = 0; i < LockRecordBufferCount; i++)
            {
                RecordLockSum += i;
                RecordLockSquaredSum += (i * i);
            }
            for (int i = 0; i < UnlockRecordBufferCount; i++)
            {
                RecordUnlockSum += i;
                RecordUnlockSquaredSum += (i * i);
            }

            RSSISeries = new List<double>();
            for (int i = 0; i < RSSICount; i++)
            {
                RSSISeries.Add(double.NaN);
            }
        }

        public void UpdateParameter()
        {
            try
            {
                // Coefficients are stored as 8-byte arrays and counts as boxed ints. A missing key
                // or a value of another type throws; fields assigned before that point keep their
                // new values, and the rest keep their old ones.
                Dictionary<string, object> dict = IlutonConfiguare.GetJudgmentParameter();
                // Uses the same lock as the judgments, so a fit never reads coefficients in the
                // middle of a reload.
                lock (this)
                {
                    aUnlock = BitConverter.ToDouble((byte[])dict["{00A0BD34-B523-4446-9664-11803799D5FB}"], 0);
                    bUnlock = BitConverter.ToDouble((byte[])dict["{86BE6110-B7FD-40AE-BA3A-1347864D7EB7}"], 0);
                    cUnlock = BitConverter.ToDouble((byte[])dict["{D86F074D-484A-43AF-BC3C-FA4CAD20C1DD}"], 0);

                    aLock = BitConverter.ToDouble((byte[])dict["{929E4BA4-CF3A-476A-9D57-01D201EC3364}"], 0);
                    bLock = BitConverter.ToDouble((byte[])dict["{476BE744-4A05-4588-81E8-DA13BD7F8D04}"], 0);
                    cLock = BitConverter.ToDouble((byte[])dict["{EB0177C7-5546-4033-8EDE-1DC67EB129D8}"], 0);

                    LockRecordBufferCount = (int)dict["{A41C40B8-40DA-40A6-BEF2-3C0C25296140}"];
                    UnlockRecordBufferCount = (int)dict["{049A1FE1-768B-418A-9D59-461D45362291}"];
                    UnlockCounterDelay = (int)dict["{A3C2609E-38C8-4E85-ABDD-56EEB99BD9A7}"];
                    LockCounterDelay = (int)dict["{9673ED23-8565-4723-9569-5D43188C7DBC}"];
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Leaves the window untouched; the judgments return false until packetCount climbs past
        /// both window lengths again.
        /// </summary>
        public void Reset()
        {
            packetCount = 0;
            CurrentPacketID = 0;
        }

        public void AddRecord(Int64 id, double rssi)
        {
            if (CurrentPacketID != 0)
            {
                // If the high 32 bits of the ID grew, every older sample is dropped. Otherwise
                // each skipped ID pushes a NaN: with CurrentPacketID 10 and id 13, two NaNs go in
                // before the new sample. An equal or lower id adds its sample with no padding.
                if (((id >> 32) - (CurrentPacketID >> 32)) > 0)
                {
                    CurrentPacketID = (id & unchecked((long)0xFFFFFFFF00000000)) + (CurrentPacketID & 0x00000000FFFFFFFF);
                    for (int i = 0; i < RSSICount; i++)
                    {
                        RSSISeries[i] = double.NaN;
                    }
                }
                else
                {
                    while (id - CurrentPacketID > 1)
                    {
                        RSSISeries.RemoveAt(0);
                        RSSISeries.Add(double.NaN);
                        CurrentPacketID += 1;
                    }
                }
            }

            RSSISeries.RemoveAt(0);
            if(double.IsNaN(rssi))
            {
                RSSISeries.Add(double.NaN);
            }
            else
            {
                // Samples are stored negated, so -60 is kept as 60.
                RSSISeries.Add(0 - rssi);
            }
            
            CurrentPacketID = id;

            if (packetCount <= LockRecordBufferCount || packetCount <= UnlockRecordBufferCount)
            {
                packetCount++;
            }
        }

        public bool AdjudgeLock()
        {
            lock (this)
            {
                // Requires more records since Reset than the larger window length, for example at
                // least 6 when the lengths are 3 and 5.
                if (packetCount <= LockRecordBufferCount || packetCount <= UnlockRecordBufferCount)
                    return false;
                double RecordLockRSSISum = 0;
                double RSSILockSum = 0;
                double RSSI_R = 0;

                for (int record = 0; record < LockRecordBufferCount; record++)
                {
                    /// <summary>
                    /// Position 0 is the oldest of the newest LockRecordBufferCount samples. NaN
                    /// samples enter the fit as -96.
                    /// </summary>
                    RSSI_R = RSSISeries[RSSICount - LockRecordBufferCount + record];
                    if(double.IsNaN(RSSI_R))
                        RSSI_R = -96;
                    RecordLockRSSISum += record * RSSI_R;
                    RSSILockSum += RSSI_R;
                }
                // Least-squares slope and intercept. For 60, 62, 64 at positions 0, 1, 2: K =
                // (3*190 - 3*186)/(15 - 9) = 2, and b = (186 - 6)/3 = 60. A window length of 1
                // gives 0/0, so the judgment returns false.
                double K = (LockRecordBufferCount * RecordLockRSSISum - RecordLockSum * RSSILockSum) / 
                    (LockRecordBufferCount * RecordLockSquaredSum - RecordLockSum * RecordLockSum);
                double b = (RSSILockSum - K * RecordLockSum) / LockRecordBufferCount;

                return b < EquationLock(K);
            }
        }


        public bool AdjudgeUnlock()
        {
            lock (this)
            {
                if (packetCount <= LockRecordBufferCount || packetCount <= UnlockRecordBufferCount)
                    return false;
                double RecordUnlockRSSISum = 0;
                double RSSIUnlockSum = 0;
                double RSSI_R = 0;

                for (int record = 0; record < UnlockRecordBufferCount; record++)
                {
                    /// <summary>
                    /// Same fit as AdjudgeLock, over the newest UnlockRecordBufferCount samples,
                    /// but unlock needs the intercept to lie above the curve.
                    /// </summary>
                    RSSI_R = RSSISeries[RSSICount - UnlockRecordBufferCount + record];
                    if(double.IsNaN(RSSI_R))
                        RSSI_R = -96;
                    RecordUnlockRSSISum += record * RSSI_R;
                    RSSIUnlockSum += RSSI_R;
                }
                double K = (UnlockRecordBufferCount * RecordUnlockRSSISum - RecordUnlockSum * RSSIUnlockSum) / 
                    (UnlockRecordBufferCount * RecordUnlockSquaredSum - RecordUnlockSum * RecordUnlockSum);
                double b = (RSSIUnlockSum - K * RecordUnlockSum) / UnlockRecordBufferCount;
                return b > EquationUnlock(K);
            }
        }

        public double UnlockDistance
        {
            get 
            {
                // Derived from cLock alone: cLock = -55 gives 10 - 20/2 = 0.
                return 10.0 - (cLock + 75) / 2;
            }
            set
            {
                // Parameters are reloaded only when the configuration store reports success.
                if(IlutonConfiguare.SetUnlockDistance(value))
                {
                    UpdateParameter();
                }
            }
        }

        /// <summary>
        /// A quadratic in the slope with its vertex at x = -bLock, where its value is cLock.
        /// </summary>
        private double EquationLock(double x)
        {
            return aLock * (x + bLock) * (x + bLock) + cLock;
        }

        private double EquationUnlock(double x)
        {
            return aUnlock * (x + bUnlock) * (x + bUnlock) + cUnlock;
        }
    }
}
