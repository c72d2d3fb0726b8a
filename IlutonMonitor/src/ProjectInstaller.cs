/*
 * Installer that the setup package runs for the monitor service. Before install it removes any
 * existing monitor and controller services by name. After install, given a targetdir parameter, it
 * registers the credential provider COM class and registry key, prepares a shared ProgramData
 * folder with Modify rights for Users, adds a Start menu uninstall shortcut, installs a driver
 * with pnputil and starts the service. Before uninstall it deletes a config file, stops the
 * service and undoes the provider registration. ProviderGuid, chosen from the OS version in the
 * constructor, gates the provider steps and the whole after-install sequence.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Windows;
using Com.Ixrevio.Iluton.Helpers;
using Microsoft.Win32;

namespace Com.Ixrevio.Iluton
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Braced GUID string. It stays null on non-NT platforms, on major versions below 6, and on
        /// 6.x other than 6.1 and 6.3; a null value makes OnAfterInstall and both provider methods
        /// return early.
        /// </summary>
        private string ProviderGuid { get; }
        private string appFolder { get; set; }

        public ProjectInstaller()
        {
            InitializeComponent();

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            if (Environment.OSVersion.Version.Major < 6)
                return;
            // Major version 6 chooses by minor version; any major version above 6 uses the second
            // provider constant.
            if (Environment.OSVersion.Version.Major == 6)
            {
                if (Environment.OSVersion.Version.Minor == 1)
                {
                    ProviderGuid = "{" + CredentialProviderConstant.CLSID_ILUTonProvider1String + "}";
                }
                else if (Environment.OSVersion.Version.Minor == 3)
                {
                    ProviderGuid = "{" + CredentialProviderConstant.CLSID_ILUTonProvider2String + "}";
                }
            }
            else
            {
                ProviderGuid = "{" + CredentialProviderConstant.CLSID_ILUTonProvider2String + "}";
            }
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            try
            {
                // Removing existing services first lets the install create them again under the
                // same names; any error here is swallowed so it does not stop the install.
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals("Iluton Monitor"));
                if (service != null)
                    UninstallService(service.ServiceName);

                service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals("Iluton Controller Service"));
                if (service != null)
                    UninstallService(service.ServiceName);
            }
            catch (Exception) { }
        }

        public void UninstallService(string service)
        {
            try
            {
                var serviceInstaller = new ServiceInstaller();
                // A fresh InstallContext gives this separate installer somewhere to log, since it
                // is not part of this installer's chain.
                serviceInstaller.Context = new System.Configuration.Install.InstallContext();
                serviceInstaller.ServiceName = service;
                // Errors are shown in a message box and not rethrown, so OnBeforeInstall goes on
                // to the next service.
                serviceInstaller.Uninstall(null);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            // Without a provider GUID none of the steps below run, including the driver install
            // and the service start.
            if (string.IsNullOrEmpty(ProviderGuid))
                return;

            try
            {
                if (this.Context.Parameters.ContainsKey("targetdir"))
                {
                    // Collapses doubled backslashes, e.g. C:\\App\\ becomes C:\App\. The value
                    // must end in a backslash, because file names are appended below with no
                    // separator.
                    this.appFolder = this.Context.Parameters["targetdir"].Replace(@"\\", @"\");

                    // Order: provider registration, data folder, shortcut, driver, then service
                    // start; an exception at any step skips the remaining steps and is shown in a
                    // message box.
                    ApplyCredentialProvider(this.appFolder);

                    InitializeProgramDataFolder();

                    AddShortcut("{09156C83-A6E2-48E6-9A5F-80B04402124D}", this.appFolder + "ILUTON.ico");

                    Process process = new Process();
                    process.StartInfo = new ProcessStartInfo();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // A 32-bit installer on 64-bit Windows is redirected from System32 to SysWOW64,
                    // which has no pnputil; Sysnative reaches the real System32 from there.
                    process.StartInfo.FileName = (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                        ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Sysnative"
                        : Environment.GetFolderPath(Environment.SpecialFolder.System)) + "\\pnputil.exe";
                    // -i -a adds and installs the driver package from the driver subfolder;
                    // WaitForExit keeps the service from starting before pnputil has finished.
                    process.StartInfo.Arguments = " -i -a \"" + this.appFolder + @"driver\slabvcp.inf""";
                    process.Start();
                    process.WaitForExit();

                    // The service name comes from the installer set up in InitializeComponent; the
                    // service is started only if it is not already running.
                    var svc = new ServiceController(this.serviceInstaller1.ServiceName);
                    if (svc != null && svc.Status != ServiceControllerStatus.Running)
                        svc.Start();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }

        }

        private void AddShortcut(string productcode, string icon)
        {
            try
            {
                // The all-users Start menu, so the shortcut appears for every account.
                string shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
                string commonProgram = Path.Combine(shortcutPath, "Programs");
                //Check startmenu programs folder if it does not exist create one
                if (!Directory.Exists(commonProgram))
                    Directory.CreateDirectory(commonProgram);

                //Check startmenu folder if it does not exist create one
                if (!Directory.Exists(shortcutPath))
                    Directory.CreateDirectory(shortcutPath);

                string uninstaller = Path.Combine(commonProgram, @"iLUTon Uninstall.lnk");
                IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
                // Casts the COM object returned by WshShell to the local IWshShortcut import.
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(uninstaller);
                shortcut.Description = "iLUTon Uninstall";
                shortcut.IconLocation = icon;
                shortcut.TargetPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\msiexec.exe";
                // msiexec /x with the product code uninstalls the package; failures are reported
                // rather than thrown, so the install continues.
                shortcut.Arguments = @"/x " + productcode;
                shortcut.Save();
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format("Failed to add shortvut uninstall to start menu.\r\n \t{0}", e));
            }
        }


        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            // Runs first, before the service is stopped; its errors are ignored.
            DeleteFileConfig();

            var svc = new ServiceController(this.serviceInstaller1.ServiceName);
            if (svc != null && svc.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    svc.Stop();
                    // Waits at most one second; a timeout or a failure to stop is reported, and
                    // uninstall goes on to unregister the provider.
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 1));
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());
                }
            }

            if (this.Context.Parameters.ContainsKey("targetdir"))
            {
                // The same backslash cleanup as in OnAfterInstall.
                string targetdir = this.Context.Parameters["targetdir"].Replace(@"\\", @"\");

                ReleaseCredentialProvider(targetdir);
            }
        }


        private void InitializeProgramDataFolder()
        {
            String target_dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + @"\ILUTon";
            CreatDirectory(target_dir);

            // ディレクトリのアクセス権を追加する
            FileSystemAccessRule rule = new FileSystemAccessRule("Users",
                FileSystemRights.Modify,
                InheritanceFlags.None,
                PropagationFlags.NoPropagateInherit,
                AccessControlType.Allow);

            DirectoryInfo parentDirInfo = new DirectoryInfo(target_dir);
            // Only the access (DACL) section is read, and only that section is written back later.
            DirectorySecurity parentDirSec = parentDirInfo.GetAccessControl(AccessControlSections.Access);
            bool isChanged = false;
            // Set replaces any existing Allow rules for Users with this one, which covers only the
            // folder itself; isChanged reports whether the ACL changed.
            parentDirSec.ModifyAccessRule(AccessControlModification.Set, rule, out isChanged);
            if (isChanged)
            {
                // A second, inherit-only rule passes Modify on to subfolders and files without
                // applying it to the folder a second time.
                rule = new FileSystemAccessRule("Users",
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow);

                isChanged = false;
                parentDirSec.ModifyAccessRule(AccessControlModification.Add, rule, out isChanged);

                // ディレクトリのアクセス権に追加したルールをセットする
                if (isChanged)
                {
                    // The ACL is written only when both edits changed it; otherwise the folder
                    // keeps its current rights.
                    parentDirInfo.SetAccessControl(parentDirSec);
                }
            }
        }

        private static void CreatDirectory(string target_dir)
        {
            if (!Directory.Exists(target_dir))
            {
                Directory.CreateDirectory(target_dir);
            }
        }

        /// <summary>
        /// Leaves target_dir existing and empty: it is created if missing, otherwise its files and
        /// subtrees are deleted.
        /// </summary>
        private static void EmptyDirectory(String target_dir)
        {
            if (!Directory.Exists(target_dir))
            {
                Directory.CreateDirectory(target_dir);
            }
            else
            {
                String[] files = Directory.GetFiles(target_dir);
                String[] dirs = Directory.GetDirectories(target_dir);

                foreach (String file in files)
                {
                    // Clearing attributes first lets read-only files be deleted.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                foreach (String dir in dirs)
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>
        /// Register Iluton CredentialProvider
        /// </summary>
        /// <param name="appFolder"></param>
        private void ApplyCredentialProvider(string appFolder)
        {
            if (string.IsNullOrEmpty(ProviderGuid))
                return;
            // Opening the view that matches the OS keeps a 32-bit installer process from writing
            // to the redirected WOW6432Node copy of the key.
            Microsoft.Win32.RegistryView registryView = Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32;
            // Opens the provider key for writing, or creates it when it is absent.
            var regKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView)
                .OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{ProviderGuid}", true)
                ?? Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView)
                  .CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{ProviderGuid}");
            // The default value holds the COM class name; Disabled set to 0 keeps the provider
            // enabled.
            regKey.SetValue("", @"Com.Ixrevio.Iluton.IlutonProvider", Microsoft.Win32.RegistryValueKind.String);
            regKey.SetValue("Disabled", 0, Microsoft.Win32.RegistryValueKind.DWord);
            regKey.Close();

            var frameworkDir = GetNetFramework();
            if (string.IsNullOrEmpty(frameworkDir))
            {
                MessageBox.Show(".NET Framework v4が見つかりません");
                return;
            }

            // RegAsm /codebase registers the DLL's COM classes together with its file path, and
            // the call waits for RegAsm to finish; appFolder needs its trailing backslash here
            // too.
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo()
            {
                FileName = $@"{frameworkDir}\RegAsm.exe",
                Arguments = ($@" /register /codebase ""{appFolder}IlutonCredentialProvider.dll"""),
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Release Iluton CredentialProvider
        /// </summary>
        /// <param name="appFolder"></param>
        private void ReleaseCredentialProvider(string appFolder)
        {
            if (string.IsNullOrEmpty(ProviderGuid))
                return;

            Microsoft.Win32.RegistryView registryView = Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32;
            var regKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers", true);
            // Deletes the provider subtree only when it exists; the null checks skip the step when
            // the parent key is missing.
            if (regKey?.GetSubKeyNames()?.Contains(ProviderGuid) == true)
            {
                regKey.DeleteSubKeyTree(ProviderGuid);
            }
            regKey?.Close();

            var frameworkDir = GetNetFramework();
            if (string.IsNullOrEmpty(frameworkDir))
            {
                MessageBox.Show("Can not file .NET Framework v4");
            }
            else
            {
                // Unregisters the DLL's COM classes, mirroring the /register call in
                // ApplyCredentialProvider.
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = $@"{frameworkDir}\RegAsm.exe",
                    Arguments = ($@" /unregister ""{appFolder}IlutonCredentialProvider.dll"""),
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                process.Start();
                process.WaitForExit();
            }
        }

        private string GetNetFramework()
        {
            // Picks Framework64 on a 64-bit OS so that the RegAsm used matches the OS bitness.
            var framework = Environment.Is64BitOperatingSystem ? "Framework64" : "Framework";
            var netFrameworks = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + $@"\Microsoft.NET\{framework}")
                .Where(fol => Path.GetFileName(fol).StartsWith("v4."));

            // Returns the first v4.* folder in enumeration order, or null when there is none;
            // callers then show a message and skip RegAsm.
            return netFrameworks.FirstOrDefault();
        }

        private void DeleteFileConfig()
        {
            try
            {
                // Errors are ignored so that uninstall continues.
                if (File.Exists(ConfigurationHelper.FileConfigDiaglog))
                    File.Delete(ConfigurationHelper.FileConfigDiaglog);
            }
            catch (Exception) { }
        }
    }
}
