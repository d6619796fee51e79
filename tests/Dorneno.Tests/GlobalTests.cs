using System;
using System.IO;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItems;
using Xunit;

namespace Dorneno.Tests
{
    public class GlobalTests
    {
        private readonly App m_App = TestApp.Create();

        [Fact]
        public void WorkdaysSkipTheWeekendBothWays()
        {
            DateTime dtFriday = new DateTime(2024, 6, 7, 10, 30, 0);
            DateTime dtMonday = new DateTime(2024, 6, 10, 10, 30, 0);

            Assert.Equal(dtMonday, m_App.WorkFlow.CalculateWeekDate(dtFriday, 1, 0));
            Assert.Equal(dtMonday.AddDays(1), m_App.WorkFlow.CalculateWeekDate(dtFriday, 2, 0));
            Assert.Equal(dtFriday, dtMonday.SubtractDays(1, true, m_App));
            Assert.Equal(dtMonday.AddDays(-1), dtMonday.SubtractDays(1, false, m_App));
        }

        [Fact]
        public void ImportAcceptsTheCrcOfItsOwnExportAndRefusesAChangedText()
        {
            // The root of an export as ExportWorkflow builds it: the CRC goes on it, then the file
            // gets its VB6-compatible text. No Type attribute: an accepted CRC ends in INVALID_XML
            // before anything is imported.
            ODornenoItemWorkFlow diWorkflow = new ODornenoItemWorkFlow(DornenoGlobal.DornenoGetUID(), m_App);
            XmlDocument xdWf = new XmlDocument();
            XmlElement xeRoot = xdWf.CreateElement("TELNETIX");
            xeRoot.SetAttribute("Name", "Vergunning é");
            xeRoot.AppendChild(xdWf.CreateElement("Links"));
            xdWf.AppendChild(xeRoot);
            Assert.True(diWorkflow.ExportWorkflowToXmlNode(xeRoot));
            string sExported = DornenoGlobal.GetVB6CompatibleXML(xdWf.DocumentElement.OuterXml);
            string sCrc = xeRoot.GetAttribute("Crc");

            string sFile = Path.Combine(Path.GetTempPath(), DornenoGlobal.DornenoGetUID() + ".xml");
            try
            {
                File.WriteAllText(sFile, sExported);
                Assert.Equal("INVALID_XML", diWorkflow.ImportWorkflow(sFile));
                File.WriteAllText(sFile, sExported.Replace("Vergunning", "Vergunninq"));
                Assert.Equal("ERROR_INVALID_LICENSE", diWorkflow.ImportWorkflow(sFile));
            }
            finally
            {
                File.Delete(sFile);
            }
            string sText = sExported.Replace(" Crc=\"" + sCrc + "\"", "");
            Assert.False(m_App.ValidCRC(sText, string.Format("{0:X2}", (int)DornenoGlobal.XMLCrc32(sText, "Another Company"))));
        }

        [Fact]
        public void AutoResumeProcessEndsTheDuePostponementsOnly()
        {
            string sDueKey = DornenoGlobal.DornenoGetUID();
            string sManualKey = DornenoGlobal.DornenoGetUID();
            foreach (string sKey in new[] { sDueKey, sManualKey })
            {
                m_App.DataConn.SqlExec("INSERT INTO POSTPONEMENT (WFLINKINSTANCE_KEY, ITEM_KEY, STARTDATE, EXPECTED_ENDDATE, REASON, AUTORESUME, DONOTUPDATEDUEDATE) VALUES ("
                    + "@key, @item, @start, @expectedend, 'test', @autoresume, 0)", DornenoApp.Db.Index.A1_IX,
                    "@key", sKey, "@item", DornenoGlobal.DornenoGetUID(), "@start", DateTime.Now.AddDays(-3), "@expectedend", DateTime.Now.AddDays(-1).Date,
                    "@autoresume", sKey == sDueKey ? 1 : 0);
            }

            Assert.True(DornenoGlobal.StartBackgroundProcess("POSTPONEMENTAUTORESUME", string.Empty, m_App, null, null, null));
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromMinutes(2)));

            string sQuery = "SELECT POSTPONED_DAYS FROM POSTPONEMENT WHERE ENDDATE IS NOT NULL AND WFLINKINSTANCE_KEY=@key";
            Assert.Equal(3, m_App.DataConn.SqlFirstNum(sQuery, DornenoApp.Db.Index.A1_IX, "@key", sDueKey));
            Assert.Null(m_App.DataConn.SqlFirstRow(sQuery, DornenoApp.Db.Index.A1_IX, "@key", sManualKey));
        }
    }
}
