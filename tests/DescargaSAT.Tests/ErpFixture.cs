/*
 * Builds the shared setting for the tests: a TDS server on a free loopback port backed by a
 * temporary SQLite file, a connection chain encoded as the launcher encodes it, the companies
 * loaded into the program's globals, and five stored invoices. Test classes in the "Erp"
 * collection receive one ErpFixture through ErpCollection. Parallel runs are turned off for the
 * assembly because the chain and the company list are static program state. Ui runs every form on
 * one STA thread fed by a queue. Tests hand their steps to Ui.Run and wrap actions that raise
 * message boxes in Ui.Answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using DescargaSAT.BI;
using SqlServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DescargaSAT.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free port with a new SQLite file, the chain encoded as the
    /// launcher encodes it, the companies loaded and a few invoices stored by SatXml.InsertSatXml.
    /// </summary>
    public class ErpFixture : IDisposable
    {
        public const string Password = "Prueba2024";
        /// <summary>
        /// Chosen once at construction and written into every chain that Connect builds.
        /// </summary>
        public readonly int Port;
        private readonly TdsServer server;
        private readonly string databaseFile = Path.GetTempFileName();

        public const string Cfdi = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/3\" version=\"3.2\">"
            + "<cfdi:Conceptos><cfdi:Concepto noIdentificacion=\"P-01\" descripcion=\"Papel\" unidad=\"Caja\" cantidad=\"2\" valorUnitario=\"400.00\" importe=\"800.00\"/>"
            + "<cfdi:Concepto noIdentificacion=\"P-02\" descripcion=\"Tinta\" unidad=\"Pieza\" cantidad=\"1\" valorUnitario=\"200.00\" importe=\"200.00\"/></cfdi:Conceptos></cfdi:Comprobante>";

        public ErpFixture()
        {
            // Port 0 lets the OS pick a free port; it is read and then released so the server can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The SQL scripts are looked up next to the test assembly.
            string folder = Path.GetDirectoryName(typeof(ErpFixture).Assembly.Location);
            server = new TdsServer(Port, "sa", Password, databaseFile);
            // The server starts with the two scripts. Then the chain is set and companies are
            // loaded, in that order, since loading companies needs the connection.
            server.Start(Path.Combine(folder, "Sql", "SatXml.sql"), Path.Combine(folder, "Empresa.sql"));
            Connect(Password);
            Empresas.GetEmpresasAndRfc();

            // There are three Emitidas invoices from one issuer. Two are in March 2024: a Vigente
            // Ingreso for $1,000 and a Cancelado Egreso for $500. The third, from January 2023,
            // falls outside March searches.
            Store("AAAA1111-0000-0000-0000-000000000001", "CNO010101AB1", "XAXX010101000", "2024-03-05T10:20:30", "$1,000.00", "Ingreso", "Vigente", "Emitidas", Cfdi);
            Store("AAAA2222-0000-0000-0000-000000000002", "CNO010101AB1", "MOSA800101AB3", "2024-03-20T23:10:00", "$500.00", "Egreso", "Cancelado", "Emitidas", Cfdi);
            Store("AAAA3333-0000-0000-0000-000000000003", "CNO010101AB1", "XAXX010101000", "2023-01-10T09:00:00", "$300.00", "Ingreso", "Vigente", "Emitidas", Cfdi);
            // Two Recibidas invoices; BBBB2222 stores 'ErrorXml' instead of a document, which the
            // screen and lookups treat as a broken XML.
            Store("BBBB1111-0000-0000-0000-000000000001", "PROV900101XY1", "CNO010101AB1", "2024-03-07T08:00:00", "$2,000.00", "Ingreso", "Vigente", "Recibidas", Cfdi);
            Store("BBBB2222-0000-0000-0000-000000000002", "OTRO850505ZZ9", "CNO010101AB1", "2024-03-08T08:00:00", "$700.00", "Ingreso", "Vigente", "Recibidas", "ErrorXml");
        }

        /// <summary>Hands the program the chain of the launcher's settings, with this password.</summary>
        public void Connect(string password)
        {
            // Keys and values follow the launcher's settings; only the password changes between
            // calls.
            var settings = new NameValueCollection
            {
                { "SqlServerPort", Port.ToString() }, { "database", "Lantero" }, { "login", "sa" }, { "password", password },
                { "company", "01" }, { "branch", "1" }, { "user", "ADMIN" }, { "date", "18/12/2026" }, { "station", "2" }
            };
            // Sets the program's static chain, so the change reaches every later connection made
            // in this process.
            LanteroEncrypt.chainEncryp = LanteroStub.Program.Encode(LanteroStub.Program.BuildChain(settings));
        }

        public static void Store(string folio, string emisor, string receptor, string fecha, string total, string efecto, string estado, string emitidasRecibidas, string xml)
        {
            // Names are built from the RFCs, both dates equal the given one, and UrlXml is 'Datos'
            // plus the folio. InsertSatXml receives company '01', which reads return as Empresa.
            new SatXml
            {
                FolioFiscal = folio, RFCEmisor = emisor, NombreoRazonSocialdelEmisor = "Emisor " + emisor, RFCReceptor = receptor,
                NombreoRazonSocialdelReceptor = "Receptor " + receptor, FechadeEmision = fecha, FechadeCertificacion = fecha,
                PACqueCertifico = "SAT970701NN3", Total = total, EfectodelComprobante = efecto, EstadodelComprobante = estado,
                EmitidasRecibidas = emitidasRecibidas, FechadeCancelacion = "", RfcAutenticado = "CNO010101AB1", UrlXml = "Datos" + folio, Xml = xml
            }.InsertSatXml("01");
        }

        public void Dispose()
        {
            // Stops the server once every class of the collection has run.
            server.Stop();
        }
    }

    /// <summary>
    /// Ties the "Erp" name used by the test classes to a single ErpFixture instance.
    /// </summary>
    [CollectionDefinition("Erp")]
    public class ErpCollection : ICollectionFixture<ErpFixture>
    {
    }

    /// <summary>Runs the screens on one UI thread and answers the message boxes they show.</summary>
    public static class Ui
    {
        /// <summary>
        /// Queue of work for the UI thread; Run adds to it from the test thread.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            // The thread is a background thread so its endless consuming loop does not keep the
            // process alive. STA is required by WinForms and by the WebBrowser control.
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            // An exception caught on the UI thread is rethrown here with its original stack, so
            // assertion failures surface in the calling test.
            Exception error = null;
            var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            // Blocks until the action has run; calling Run from the UI thread itself would wait
            // forever.
            done.Wait();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs the action, closing each message box that it shows with the answer; returns their texts.</summary>
        public static List<string> Answer(DialogResult answer, Action action)
        {
            var texts = new List<string>();
            // A WinForms timer ticks on the UI thread even while a modal message box runs its own
            // loop, so it can close boxes that block the action.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The forms are copied to a list first, because closing one changes OpenForms
                    // during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        if (form.GetType().Name == "MessageBoxForm" && form.Visible)
                        {
                            // MessageBoxForm and its msgbox_text field belong to Mono's message
                            // box and are reached by reflection.
                            texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                            // Setting DialogResult closes the modal box and becomes the value
                            // MessageBox.Show returns.
                            form.DialogResult = answer;
                        }
                };
                timer.Start();
                // Runs on the calling thread; the timer is disposed when it returns, so boxes
                // shown later are not answered.
                action();
            }
            return texts;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches nested controls too; no match throws IndexOutOfRangeException, and with
            // duplicates the first one is taken.
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static void Click(Control control)
        {
            // OnClick is protected; invoking it raises Click as a user click would, without
            // needing a position on screen.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }
    }
}
