/*
 * Starts the application only after three checks pass in order: no second copy of the same
 * executable is running, the user is in the Administrators role, and a command-line argument is
 * present. The argument is stored in a static field, Empresas.GetEmpresasAndRfc is called, and a
 * registry value named after this executable is set for the WebBrowser control before Form1 runs.
 * The administrator check matters because that registry write opens a key under HKEY_LOCAL_MACHINE
 * for writing.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using System.Diagnostics;

using DescargaSAT;
using DescargaSAT.BI;
using DescargaSAT.Views;
using DescargaSAT.Utilities;
using Microsoft.Win32;
using System.Reflection;

namespace DescargaSAT
{
    static class Program
    {
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (AnotherInstanceExists())
            {
                MessageBox.Show("No se puede ejecutar más de una instancia de esta aplicación.", "Sólo una instancia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (!IsAdministrator())
            {
                MessageBox.Show("Para ejecutar este plugin, es necesario tener privilegios de administrador en el equipo.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (Environment.GetCommandLineArgs().Length < 2)
            {
                // Sin la cadena de conexión que envía Lantero no hay base de datos a la cual conectarse
                MessageBox.Show("No se puede abrir la conexión! ");
            }
            else
            {
                // vs[0] is the executable path, so vs[1] is the first real argument; the length
                // check above guarantees it exists.
                string[] vs = Environment.GetCommandLineArgs();
                LanteroEncrypt.chainEncryp = vs[1];
                GC.Collect();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Runs before Application.Run, so whatever it loads is in place before Form1 is
                // constructed.
                Empresas.GetEmpresasAndRfc();
                // The emulation value is written before any form exists, since the browser control
                // reads this setting when it first starts in the process.
                SetVersionWebBrowser();
                Application.Run(new Form1());
            }
        }

        public static void SetVersionWebBrowser()
        {
            // The registry value name is the process name plus .exe, for example DescargaSAT.exe.
            string appName = Process.GetCurrentProcess().ProcessName + ".exe";
            RegistryKey key = null;

            try
            {
                int ieVersion;
                // A temporary WebBrowser is created only to read the installed control's major
                // version, then disposed.
                using (WebBrowser ie = new WebBrowser())
                    ieVersion = ie.Version.Major;
                int nVal;
                // Major version 11 or higher gives 11001, 10 gives 10001, 9 gives 9999, 8 gives
                // 8888, and anything older gives 7000.
                if (ieVersion >= 11)
                    nVal = 11001;
                else if (ieVersion == 10)
                    nVal = 10001;
                else if (ieVersion == 9)
                    nVal = 9999;
                else if (ieVersion == 8)
                    nVal = 8888;
                else
                    nVal = 7000;
                // On a 64-bit OS the Wow6432Node path is used; passing true opens the key
                // writable, which needs administrator rights.
                if (Environment.Is64BitOperatingSystem)
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_BROWSER_EMULATION", true);
                else key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", true);

                // OpenSubKey returns null when the key is missing, so nothing is written and the
                // finally block has nothing to close.
                if (key == null)
                {
                    MessageBox.Show("Registry Key for setting IE WebBrowser Rendering Address Not found. Try run the program with administrator's right.");
                    return;
                }
                string findAppKey = Convert.ToString(key.GetValue(appName));
                // Values are compared as text, for example a stored 11001 matches nVal.ToString()
                // "11001", so an already-correct setting is left unchanged.
                if (findAppKey == nVal.ToString())
                {
                    key.Close();
                    return;
                }

                // Stored as a DWORD, replacing any different earlier value.
                key.SetValue(appName, nVal, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                // Any failure, such as a denied write, is shown in two message boxes and startup
                // still continues to the form.
                MessageBox.Show("Registry Key for setting IE WebBrowser Rendering failed to setup");
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

        }


        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return EmbeddedAssembly.Get(args.Name);
        }

        /// <summary>
        /// Returns true when exactly two processes are named DescargaSAT; otherwise it looks for
        /// another process with this process's name whose main module path equals this one's.
        /// </summary>
        public static bool AnotherInstanceExists()
        {
            int con = 0;
            foreach (Process pro in Process.GetProcesses())
            {
                if (pro.ProcessName == "DescargaSAT")
                {
                    con++;
                }
            }
            // With three or more matches this test fails and the path comparison below decides.
            if (con == 2)
            {
                return true;
            }
            else
            {
                Process current = Process.GetCurrentProcess();
                Process[] processes = Process.GetProcessesByName(current.ProcessName);

                foreach (Process process in processes)
                {
                    string mod = current.MainModule.FileName;
                    Console.WriteLine(mod);

                    // Requiring the same full executable path and a different Id excludes this
                    // process itself and copies started from other folders.
                    if (process.MainModule.FileName == current.MainModule.FileName)
                        if (process.Id != current.Id)
                            return true;
                }
                return false;
            }
        }

        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
