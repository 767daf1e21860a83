/*
 * Checks how Form1 switches groupBoxSAT between the SAT portal browser and the administration
 * grid, and the path from the portal's script object to the XML download. Both tests build the
 * form inside Ui.Run. The second test sets by reflection the LoadXmlSat that the page-load event
 * would create. It then calls the download step directly, with a client whose proxy refuses
 * connections.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using DescargaSAT.BI;
using DescargaSAT.Utilities;
using DescargaSAT.Views;
using Xunit;

namespace DescargaSAT.Tests
{
    [Collection("Erp")]
    public class Form1Tests
    {
        /// <summary>
        /// The fixture is taken only so this class joins the Erp collection, with its connection
        /// chain and companies in place.
        /// </summary>
        public Form1Tests(ErpFixture erp)
        {
        }

        [Fact]
        public void TheButtonsSwitchTheScreenInTheGroupBox()
        {
            Ui.Run(() =>
            {
                using (var form = new Form1())
                {
                    form.Show();
                    var groupBox = Ui.Find<GroupBox>(form, "groupBoxSAT");

                    // Two rounds show that switching back and forth neither stacks nor loses
                    // controls.
                    for (int i = 0; i < 2; i++)
                    {
                        Ui.Click(Ui.Find<PictureBox>(form, "pictureBoxIrAlSAT"));
                        var browser = (WebBrowser)groupBox.Controls.Cast<Control>().Single();
                        Assert.Equal("webBrowserSat", browser.Name);
                        Assert.IsType<ScriptingPortalSAT>(browser.ObjectForScripting);
                        // A second click on the portal icon keeps the same browser instead of
                        // building another.
                        Ui.Click(Ui.Find<PictureBox>(form, "pictureBoxIrAlSAT"));
                        Assert.Same(browser, groupBox.Controls[0]);

                        Ui.Click(Ui.Find<PictureBox>(form, "pictureBoxAdministracion"));
                        Assert.DoesNotContain(groupBox.Controls.Cast<Control>(), c => c is WebBrowser);
                        Assert.Contains(groupBox.Controls.Cast<Control>(), c => c.Name == "dataGridViewXmlsSat");
                        // Among the form's top-level controls, none named pictureBoxDescargaXml is
                        // visible on the administration screen.
                        Assert.False(form.Controls.Find("pictureBoxDescargaXml", false).Any(c => c.Visible));
                    }
                }
            });
        }

        [Fact]
        public void TheScriptsAnswerReachesTheDownloadThroughTheObjectForScripting()
        {
            List<string> messages = null;
            Ui.Run(() =>
            {
                using (var form = new Form1())
                {
                    form.Show();
                    Ui.Click(Ui.Find<PictureBox>(form, "pictureBoxIrAlSAT"));
                    var browser = Ui.Find<WebBrowser>(form, "webBrowserSat");
                    var scripting = (ScriptingPortalSAT)browser.ObjectForScripting;
                    // DocumentCompleted, which IE raises and Mono's engine-less WebBrowser never does, creates the LoadXmlSat.
                    object portal = typeof(ScriptingPortalSAT).GetField("controlsPortalSAT", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scripting);
                    // Built with the form's browser and progress bar, as the page-load handler
                    // would build it.
                    var loadXmlSat = new LoadXmlSat(browser, Ui.Find<ProgressBar>(form, "progressBarXmlSAT"));
                    // Placed in the portal controller's private field so that the scripting call
                    // reaches this instance.
                    typeof(ControlsPortalSAT).GetField("loadXmlSatObj", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(portal, loadXmlSat);

                    // An empty JSON array selects nothing, so only the prompt to pick an XML
                    // appears.
                    messages = Ui.Answer(DialogResult.OK, () => scripting.ValidateAndDownloadRecordsSAT("[]"));

                    // The injected script must define the function the page calls and pass its
                    // result to window.external, which is the browser's ObjectForScripting.
                    string script = (string)typeof(LoadXmlSat).GetMethod("ScriptJS", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(loadXmlSat, null);
                    Assert.Contains("function clickLoad500XmlSat(rfcs)", script);
                    Assert.Contains("window.external.ValidateAndDownloadRecordsSAT", script);

                    // A record without dates whose download fails (a proxy that refuses) is stored as "ErrorXml" and counted
                    var record = new SatXml { FolioFiscal = "DDDD1111-0000-0000-0000-000000000001", RFCEmisor = "PROV900101XY1", RfcAutenticado = "CNO010101AB1", EmitidasRecibidas = "Recibidas", UrlXml = "Datos" };
                    // Loopback port 1 refuses the connection, so the download fails.
                    var client = new WebClient { Proxy = new WebProxy("http://127.0.0.1:1") };
                    typeof(LoadXmlSat).GetMethod("DownloadXmlSAT", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(loadXmlSat, new object[] { record, client, true });
                    Assert.Equal(1, loadXmlSat.countXmlInValid);
                    // Read back before the delete so the test row does not stay in the shared
                    // database.
                    SatXml stored = record.GetRecordSatXmlByFolioFical().Single();
                    record.DeleteByFolioFiscal();
                    Assert.Equal("ErrorXml", stored.Xml);
                    // The record has no dates, so the stored emission date starts at 01/01/1900.
                    Assert.StartsWith("01/01/1900", stored.FechadeEmision);
                }
            });
            Assert.Equal(new[] { "Debes de seleccioar por lo menos un XML" }, messages);
        }
    }
}
