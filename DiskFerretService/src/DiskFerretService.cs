/*
 * Hosts a Windows service whose command-line switches choose between installing, uninstalling,
 * running in console debug mode, or running under the service control manager. The installer class
 * registers the service under the same name that the Program constructor assigns, so the service
 * control manager and IsServiceInstalled both find it by that name. OnStart checks the license
 * before it creates the daemon, and OnStop stops that daemon.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace DiskFerretService
{
    /// <summary>
    /// RunInstaller(true) lets ManagedInstallerClass.InstallHelper find this installer by
    /// reflection when it processes the executing assembly.
    /// </summary>
    [RunInstaller(true)]
    public class DiskFerretServiceInstaller : Installer
    {
        public DiskFerretServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            //set the privileges
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceInstaller.DisplayName = Program.InstallServiceName;
            // With a manual start type, the service does not start at boot and must be started
            // explicitly after installation.
            serviceInstaller.StartType = ServiceStartMode.Manual;

            //must be the same as what was set in Program's constructor
            serviceInstaller.ServiceName = Program.InstallServiceName;

            this.Installers.Add(serviceProcessInstaller);
            this.Installers.Add(serviceInstaller);
        }
    }
    public class Program : ServiceBase
    {
        public static string InstallServiceName = "DiskFerret";

        private DiskFerretCore.Deamon dfcDeamon_ = null;
        // the main entry point for the process
        static void Main(string[] args)
        {
            try
            {
                var isDebug  = false;

                if (args.Length > 0)
                {
                    // Switches are matched case-insensitively, and any unrecognised argument is
                    // ignored. The first /i or /u returns at once, so both "/d /u" and "/u /d"
                    // uninstall the service without running it.
                    for (int i = 0; i < args.Length; i++)
                    {
                        switch (args[i].ToUpper())
                        {
                            case "/I":
                                //install the service
                                InstallService();
                                return;
                            case "/U":
                                //uninstall the service
                                UninstallService();
                                return;
                            case "/D":
                                //Debug mode
                                isDebug = true;
                                break;
                        }
                    }
                }

                // Debug mode calls OnStart directly with null arguments instead of going through
                // the service control manager.
                if (isDebug)
                {
                    Program svc = new Program();
                    svc.OnStart(null);
                }
                else
                {
                    // With no switches in an interactive session, Main prints usage instead of
                    // calling Run, because Run expects a process launched by the service control
                    // manager.
                    if (Environment.UserInteractive)
                    {
                        Console.WriteLine("Syntax is:");
                        Console.WriteLine("DiskFerretService [/d] or [/i] or [/u]");
                        Console.WriteLine("run in service mode if no parameters specified");
                        Console.WriteLine("/d console debug mode");
                        Console.WriteLine("/i install the service");
                        Console.WriteLine("/u uninstall the service");
                    }
                    else
                    {
                        Run(new Program());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        public Program()
        {
            //Must match for lookup of the service to work
            ServiceName = InstallServiceName;
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            DiskFerretCore.Log.Info("Service Started");

            try
            {
                var isPaid = false;
                var licenseStatus = String.Empty;
                //start the daemon only when the license is valid
                DiskFerretCore.LicenseValidator lv = new DiskFerretCore.LicenseValidator();
                // When validation returns false, dfcDeamon_ stays null and the service keeps
                // running without a daemon.
                if(lv.ValidateLicenseAtStartup(out isPaid,out licenseStatus))
                {
                    dfcDeamon_ = new DiskFerretCore.Deamon();
                }
            }
            catch (Exception ex)
            {
                DiskFerretCore.Log.Exception(ex);
            }
        }
        protected override void OnStop()
        {
            base.OnStop();
            try
            {
                // If OnStart created no daemon, dfcDeamon_ is null here, so the resulting
                // exception is logged and "Service Stopped" is still written.
                dfcDeamon_.Stop();
            }
            catch (Exception ex)
            {
                DiskFerretCore.Log.Exception(ex);
            }
            DiskFerretCore.Log.Info("Service Stopped");
        }

        private static bool IsServiceInstalled()
        {
            // The comparison is exact and case-sensitive against the name given to both the
            // installer and the constructor.
            return ServiceController.GetServices().Any(s => s.ServiceName == InstallServiceName);
        }

        /// <summary>
        /// Install the service, reinstalling it when it is installed already
        /// </summary>
        private static void InstallService()
        {
            // An existing installation is removed first, so running /i repeatedly reinstalls the
            // service instead of failing on a duplicate name.
            if (IsServiceInstalled())
            {
                UninstallService();
            }
            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
            DiskFerretCore.Log.Info("Service Installed");

        }

        /// <summary>
        /// Uninstall the service if needed
        /// </summary>
        private static void UninstallService()
        {
            if (IsServiceInstalled())
            {
                // The "/u" argument makes InstallHelper run the installers' uninstall step, which
                // removes the registered service.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
            }
            // This message is logged even when no service was installed and nothing was removed.
            DiskFerretCore.Log.Info("Service Uninstalled");
        }

    }
}
