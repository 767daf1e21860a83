/*
 * Stand-in for the host's part of the ERP Lantero: it builds the encrypted connection chain from
 * its settings (App.config), starts the SQL Server stand-in when it isn't running, creates the IE
 * emulation key that an IE install would have, and runs `mono DescargaSAT.exe "<chain>"` as the
 * ERP starts the plug-in, with LANG=es_MX.UTF-8 and MONO_IOMAP=all. The encoding is the one of the
 * LanteroUtils stand-in (stubs/LanteroUtils).
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace LanteroStub
{
    public static class Program
    {
        /// <summary>The key that the plug-in gives to Parametros (LanteroEncrypt).</summary>
        public const string PluginKey = "DescargaSAT";

        public static int Main()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            int port = int.Parse(settings["SqlServerPort"]);
            string exe = Path.GetFullPath(Path.Combine(baseDirectory, settings["DescargaSAT"]));

            if (!IsListening(port))
            {
                string stub = Path.GetFullPath(Path.Combine(baseDirectory, settings["SqlServerStub"]));
                string stubDirectory = Path.GetDirectoryName(stub);
                string schemas = "\"" + Path.Combine(Path.GetDirectoryName(exe), "Sql", "SatXml.sql") + "\" \"" + Path.Combine(stubDirectory, "Empresa.sql")
                    + "\" \"" + Path.Combine(stubDirectory, "SatXmlEjemplos.sql") + "\"";
                Process.Start(new ProcessStartInfo("mono", "\"" + stub + "\" " + port + " \"" + settings["SqlServerLogin"] + "\" \"" + settings["SqlServerPassword"]
                    + "\" \"" + Path.Combine(baseDirectory, settings["SqlServerDatabaseFile"]) + "\" " + schemas) { UseShellExecute = false });
                for (int i = 0; i < 100 && !IsListening(port); i++)
                    Thread.Sleep(100);
            }

            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION").Close();

            // Mono names every managed process after its runtime binary; run through a copy of it named
            // after the plug-in, the process bears the exe's name as on Windows (AnotherInstanceExists).
            string runtime = Path.Combine(baseDirectory, Path.GetFileNameWithoutExtension(exe));
            if (!File.Exists(runtime))
                Process.Start("cp", "-L /usr/bin/mono \"" + runtime + "\"").WaitForExit();

            var plugin = new ProcessStartInfo(runtime, "\"" + exe + "\" \"" + Encode(BuildChain(settings)) + "\"") { UseShellExecute = false };
            plugin.EnvironmentVariables["LANG"] = "es_MX.UTF-8";
            plugin.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(plugin))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>The nine "key=value" lines, joined by "\n", that Lantero.setAllParams reads.</summary>
        public static string BuildChain(NameValueCollection settings)
        {
            string date = string.IsNullOrEmpty(settings["date"]) ? DateTime.Today.ToString("dd/MM/yyyy") : settings["date"];
            return string.Join("\n", new[]
            {
                "server=127.0.0.1," + settings["SqlServerPort"], "database=" + settings["database"], "login=" + settings["login"],
                "password=" + settings["password"], "company=" + settings["company"], "branch=" + settings["branch"],
                "user=" + settings["user"], "date=" + date, "station=" + settings["station"]
            });
        }

        /// <summary>The chain XOR'd with the plug-in's key, as Base64.</summary>
        public static string Encode(string chain)
        {
            byte[] bytes = Encoding.Default.GetBytes(chain);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= (byte)PluginKey[i % PluginKey.Length];
            return Convert.ToBase64String(bytes);
        }

        private static bool IsListening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
