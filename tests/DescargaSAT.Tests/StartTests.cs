/*
 * Checks start-up from the launcher's chain: the connection string and station it yields, and the
 * companies loaded into GlobalVar. It also checks how a wrong password is reported, and that the
 * program, started on its own, shows a message instead of ending with an exception. Tests that
 * change the password restore it in finally, so the rest of the collection keeps a working
 * connection.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DescargaSAT.BI;
using Xunit;

namespace DescargaSAT.Tests
{
    [Collection("Erp")]
    public class StartTests
    {
        private readonly ErpFixture erp;

        public StartTests(ErpFixture erp)
        {
            this.erp = erp;
        }

        [Fact]
        public void TheLaunchersChainGivesTheConnectionAndTheCompanies()
        {
            erp.Connect(ErpFixture.Password);
            // Cleared so the assertions see the companies loaded by this call rather than the
            // fixture's.
            GlobalVar.GlobalEmpresas = null;

            Empresas.GetEmpresasAndRfc();

            Assert.Equal("Data Source=tcp:127.0.0.1," + erp.Port + ";Initial Catalog=Lantero;User ID=sa;Password=" + ErpFixture.Password, Lantero.getLanteroConn());
            // Station '2' from the chain.
            Assert.Equal(2, LanteroParams.Lantero_Estacion);
            Assert.True(GlobalVar.GlobalBooleaEmpresas);
            Assert.Equal(2, GlobalVar.GlobalEmpresas.Length);
            Assert.Equal("Comercializadora del Norte", GlobalVar.GlobalEmpresas[0]["Nombre"]);
            Assert.Equal("SLB020202CD2", GlobalVar.GlobalEmpresas[1]["RFC"]);
            Assert.Equal("02", GlobalVar.GlobalEmpresas[1]["Empresa"]);

            // A password containing '=' must come through the chain's encoding and appear
            // unchanged at the end of the connection string.
            erp.Connect("Clave=2024");
            try
            {
                Assert.EndsWith(";Password=Clave=2024", Lantero.getLanteroConn());
            }
            finally
            {
                erp.Connect(ErpFixture.Password);
            }
        }

        [Fact]
        public void WithoutTheChainTheProgramShowsAMessageInsteadOfFailing()
        {
            // As the launcher does, through a copy of Mono named after the plug-in (AnotherInstanceExists)
            string exe = typeof(Lantero).Assembly.Location;
            // The copy is made only when it is absent, and later runs reuse it.
            string runtime = Path.Combine(Path.GetDirectoryName(exe), "DescargaSAT");
            if (!File.Exists(runtime))
                Process.Start("cp", "-L /usr/bin/mono \"" + runtime + "\"").WaitForExit();

            // Only the assembly path is passed; standard error is captured so a failure can show
            // why the program ended.
            using (Process process = Process.Start(new ProcessStartInfo(runtime, "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                // The message box keeps it open; without it the program ends with an exception
                bool exited = process.WaitForExit(5000);
                if (!exited)
                    process.Kill();
                // Still running after 5 seconds means a message box is waiting; if the program
                // ended, its standard error becomes the failure text.
                Assert.False(exited, process.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void AWrongPasswordCannotOpenTheConnection()
        {
            // The company list before the failed call, kept to show that the call leaves it in
            // place.
            var empresas = GlobalVar.GlobalEmpresas;
            erp.Connect("equivocada");
            try
            {
                List<string> messages = null;
                // Run on the UI thread because the failure is reported in a message box.
                Ui.Run(() => messages = Ui.Answer(DialogResult.OK, Empresas.GetEmpresasAndRfc));

                Assert.Equal(new[] { "No se puede abrir la conexión! " }, messages);
                Assert.False(GlobalVar.GlobalBooleaEmpresas);
                Assert.Same(empresas, GlobalVar.GlobalEmpresas);
            }
            finally
            {
                erp.Connect(ErpFixture.Password);
                // Reloads the companies with the right password so GlobalBooleaEmpresas is true
                // again for later tests.
                Empresas.GetEmpresasAndRfc();
            }
        }
    }
}
