/*
 * Wraps Terminal Services and Win32 calls for user sessions on the local machine. To start a
 * program in a user's session, it finds the first active session, queries that session's user
 * token, turns it into a primary token, builds that user's environment block and calls
 * CreateProcessAsUser, releasing the token, block and process handles before returning. Other
 * helpers read a session's domain, user name, SID and connect state, check a user name and
 * password with a network logon, and sweep mouse moves over the taskbar notification toolbars.
 * Most failures come back as false, -1, empty or null strings, or WTSIdle rather than as
 * exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using static Com.Ixrevio.Iluton.API.Win32Native;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// Class Win32NativeWrapper.
    /// </summary>
    public static class Win32NativeWrapper
    {
        /// <summary>
        /// Zero stands for the local server in the WTS calls, so every session query here targets
        /// this machine.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        /// <summary>
        /// Needed because CreateEnvironmentBlock produces a Unicode block, and CreateProcessAsUser
        /// must be told so.
        /// </summary>
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        /// <summary>
        /// A hidden start uses CREATE_NO_WINDOW and a visible one CREATE_NEW_CONSOLE;
        /// StartProcessWithSessionId picks exactly one of the two.
        /// </summary>
        private const int CREATE_NO_WINDOW = 0x08000000;
        private const int CREATE_NEW_CONSOLE = 0x00000010;

        /// <summary>
        /// Disconnects the session.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="bWait">if set to <c>true</c> [b wait].</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        public static bool DisconnectSession(int sessionId, bool bWait = true)
        {
            // With bWait true the call returns only after the disconnect completes; the result is
            // the API's success flag.
            return WTSDisconnectSession(WTS_CURRENT_SERVER_HANDLE, sessionId, bWait);
        }

        /// <summary>
        /// Starts the process with session active.
        /// </summary>
        /// <param name="appPath">The application path.</param>
        /// <param name="cmdLine">The command line.</param>
        /// <param name="workDir">The work dir.</param>
        /// <param name="visible">if set to <c>true</c> [visible].</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        public static bool StartProcessWithSessionActive(string appPath, string cmdLine = null, string workDir = null, bool visible = false)
        {
            // A negative id means no active session was found, so nothing is launched.
            int nSessionID = GetSessionActive();
            if (nSessionID < 0) return false;

            return StartProcessWithSessionId(nSessionID, appPath, cmdLine, visible, workDir);
        }

        /// <summary>
        /// Gets the session active.
        /// </summary>
        /// <returns>System.Int32.</returns>
        public static int GetSessionActive()
        {
            IntPtr ppSessionInfo = IntPtr.Zero;
            int nCount = 0;
            // A nonzero return means ppSessionInfo holds nCount WTS_SESSION_INFO records laid out
            // back to back.
            if (WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref ppSessionInfo, ref nCount) != 0)
            {
                // Each record is dataSize bytes, so record i starts at ppSessionInfo + i *
                // dataSize; if dataSize were 16, the third record would start at offset 32.
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr lpCurrent = ppSessionInfo;
                IntPtr lpNext = lpCurrent;
                try
                {
                    for (int i = 0; i < nCount; i++)
                    {
                        var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(lpCurrent, typeof(WTS_SESSION_INFO));
                        // Moves to the next record before testing this one; lpNext only mirrors
                        // lpCurrent.
                        lpCurrent = new IntPtr(lpNext.ToInt64() + dataSize);
                        lpNext = lpCurrent;
                        // The first active session in enumeration order wins, and sessions in
                        // other states are passed over.
                        if (si.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            return (int)si.SessionID;
                        }
                    }
                }
                finally
                {
                    // Also runs on the early return, so the array is freed whether or not an
                    // active session was found.
                    WTSFreeMemory(ppSessionInfo);
                }
            }

            // Also returned when enumeration fails, in which case no buffer was allocated.
            return -1; // not found
        }

        /// <summary>
        /// Starts the process with session identifier.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="appPath">The application path.</param>
        /// <param name="cmdLine">The command line.</param>
        /// <param name="visible">if set to <c>true</c> [visible].</param>
        /// <param name="workDir">The work dir.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        public static bool StartProcessWithSessionId(int sessionId, string appPath, string cmdLine = null, bool visible = false, string workDir = null)
        {
            IntPtr hUserToken = IntPtr.Zero;
            var si = new STARTUPINFO();
            var pi = new PROCESS_INFORMATION();
            IntPtr pEnv = IntPtr.Zero;
            // cb must hold the structure size before STARTUPINFO is passed to CreateProcessAsUser.
            si.cb = Marshal.SizeOf(typeof(STARTUPINFO));

            try
            {
                // Fails when the session's user token cannot be queried or duplicated; the finally
                // block still runs.
                if (!GetSessionUserTokenWithSessionId(sessionId, ref hUserToken))
                    return false;

                // visible true gives 0x400 | 0x10 = 0x410, and false gives 0x400 | 0x08000000 =
                // 0x08000400.
                uint dwCreationFlags = (uint)(CREATE_UNICODE_ENVIRONMENT | (visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW));
                si.wShowWindow = (short)(visible ? SW.SW_SHOW : SW.SW_HIDE);

                // Passing false for inherit builds the block from the user's own settings rather
                // than from this process's variables.
                if (!CreateEnvironmentBlock(ref pEnv, hUserToken, false))
                    return false;

                // Starts the program as the session user, with that user's environment and no
                // inherited handles; a null workDir leaves the child in the caller's current
                // directory.
                if (!CreateProcessAsUser(hUserToken,
                                         appPath,
                                         cmdLine,
                                         IntPtr.Zero,
                                         IntPtr.Zero,
                                         false,
                                         dwCreationFlags,
                                         pEnv,
                                         workDir,
                                         ref si,
                                         out pi))
                {
                    var errorId = GetLastError();
                    var error = Marshal.GetLastWin32Error();

                    return false;
                }
            }
            finally
            {
                // Cleanup covers every exit path: the primary token, the environment block if one
                // was built, and the child's thread and process handles. The caller gets no handle
                // to the started process, which keeps running.
                CloseHandle(hUserToken);
                if (pEnv != IntPtr.Zero)
                    DestroyEnvironmentBlock(pEnv);
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
            }

            // Reached only after CreateProcessAsUser succeeds.
            return true;
        }

        /// <summary>
        /// Gets the session user token with session identifier.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="phUserToken">The ph user token.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        private static bool GetSessionUserTokenWithSessionId(int sessionId, ref IntPtr phUserToken)
        {
            bool bRes = false;
            IntPtr hImpersonationToken = IntPtr.Zero;

            // WTSQueryUserToken gives an impersonation token for the session's user; zero means it
            // failed, and phUserToken is left unchanged.
            if (WTSQueryUserToken((uint)sessionId, ref hImpersonationToken) == 0)
                return bRes;

            // Convert the impersonation token to a primary token
            bRes = DuplicateTokenEx(hImpersonationToken, 0, IntPtr.Zero,
                (int)SecurityImpersonationLevel.SecurityImpersonation, (int)TOKEN_TYPE.TokenPrimary,
                ref phUserToken);
            // The impersonation token is closed once duplicated; the caller owns the primary token
            // in phUserToken and must close it.
            CloseHandle(hImpersonationToken);

            return bRes;
        }

        /// <summary>
        /// Gets the string session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="infoClass">The information class.</param>
        /// <returns>System.String.</returns>
        private static string GetStringSession(int session, WTS_INFO_CLASS infoClass)
        {
            // A negative id gives an empty string, and a failed query gives null.
            if (session < 0)
            {
                return "";
            }
            IntPtr buff;
            uint strlen;
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, (uint)session, infoClass, out buff, out strlen))
            {
                // The returned length counts the terminating null, so one less is read, e.g. 5
                // characters from a six-byte buffer.
                string value = Marshal.PtrToStringAnsi(buff, (int)strlen - 1);
                WTSFreeMemory(buff);
                return value;
            }

            return null;
        }

        /// <summary>
        /// Gets the name of the domain user.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns>System.String.</returns>
        public static string GetDomainUserName(int session)
        {
            if (session < 0)
            {
                return "";
            }
            return GetStringSession(session, WTS_INFO_CLASS.WTSDomainName) + "\\" + GetStringSession(session, WTS_INFO_CLASS.WTSUserName);
        }

        /// <summary>
        /// Gets the SID session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns>System.String.</returns>
        public static string GetSIDSession(int session)
        {
            // Only ids above zero are looked up, so session 0 and negative ids yield an empty
            // string.
            if (session > 0)
            {
                try
                {
                    var account = new System.Security.Principal.NTAccount(GetDomainUserName(session));
                    // Translate throws when the name maps to no account; that case, like any other
                    // error here, returns an empty string.
                    var sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                    return sid.ToString();
                }
                catch (Exception)
                {
                    return "";
                }
            }

            return "";
        }

        /// <summary>
        /// Checks the session active.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        public static bool CheckSessionActive(uint sessionId)
        {
            var connectState = GetConnectStateSessionId(sessionId);
            return connectState == WTS_CONNECTSTATE_CLASS.WTSActive;
        }

        public static WTS_CONNECTSTATE_CLASS GetConnectStateSessionId(uint sessionId)
        {
            IntPtr buff = IntPtr.Zero;
            uint len;
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId,
                WTS_INFO_CLASS.WTSConnectState, out buff, out len))
            {
                // The buffer holds the state as a 32-bit value, which is read and cast before the
                // buffer is freed.
                var connectState = (WTS_CONNECTSTATE_CLASS)Marshal.ReadInt32(buff);
                WTSFreeMemory(buff);
                return connectState;
            }

            // A failed query reports WTSIdle, so CheckSessionActive answers false for a session it
            // cannot query.
            return WTS_CONNECTSTATE_CLASS.WTSIdle;
        }

        /// <summary>
        /// Checks the password windows user.
        /// </summary>
        /// <param name="domain">The domain.</param>
        /// <param name="name">The name.</param>
        /// <param name="password">The password.</param>
        /// <returns><c>true</c> if XXXX, <c>false</c> otherwise.</returns>
        public static bool CheckPasswordWindowsUser(string domain, string name, string password)
        {
            IntPtr token = IntPtr.Zero; ;
            // A network logon only checks the credentials; LogonUser takes the user name before
            // the domain, the reverse of this method's parameter order.
            bool isLogin = LogonUser(
                name, domain, password, (int)LogonType.LOGON32_LOGON_NETWORK, (int)LogonProvider.LOGON32_PROVIDER_DEFAULT, ref token);
            // The token is closed at once, and only the success flag is kept.
            CloseHandle(token);
            return isLogin;
        }

        public static void RefreshTrayArea()
        {
            try
            {
                // Follows the taskbar's window chain down to the notification toolbar, matching by
                // class and caption; a missing link gives zero handles further down.
                IntPtr systemTrayContainerHandle = FindWindow("Shell_TrayWnd", null);
                IntPtr systemTrayHandle = FindWindowEx(systemTrayContainerHandle, IntPtr.Zero, "TrayNotifyWnd", null);
                IntPtr sysPagerHandle = FindWindowEx(systemTrayHandle, IntPtr.Zero, "SysPager", null);
                IntPtr notificationAreaHandle = FindWindowEx(sysPagerHandle, IntPtr.Zero, "ToolbarWindow32", "Notification Area");
                // When the plain caption is not found, the toolbar is looked up under its other
                // caption, and the overflow window's toolbar is swept as well.
                if (notificationAreaHandle == IntPtr.Zero)
                {
                    notificationAreaHandle = FindWindowEx(sysPagerHandle, IntPtr.Zero, "ToolbarWindow32", "User Promoted Notification Area");
                    IntPtr notifyIconOverflowWindowHandle = FindWindow("NotifyIconOverflowWindow", null);
                    IntPtr overflowNotificationAreaHandle = FindWindowEx(notifyIconOverflowWindowHandle, IntPtr.Zero, "ToolbarWindow32", "Overflow Notification Area");
                    RefreshTrayArea(overflowNotificationAreaHandle);
                }
                RefreshTrayArea(notificationAreaHandle);
            }
            catch (Exception)
            {

            }
        }

        private static void RefreshTrayArea(IntPtr windowHandle)
        {
            try
            {
                RECT rect;
                GetClientRect(windowHandle, out rect);
                // Moves a simulated pointer over the client area on a 5-pixel grid. lParam packs y
                // in the high word and x in the low word, e.g. x 10, y 15 gives (15 << 16) + 10 =
                // 983050.
                for (var x = 0; x < rect.right; x += 5)
                    for (var y = 0; y < rect.bottom; y += 5)
                        SendMessage(windowHandle, WM_MOUSEMOVE, 0, (y << 16) + x);
            }
            catch (Exception)
            {

            }
        }
    }
}
