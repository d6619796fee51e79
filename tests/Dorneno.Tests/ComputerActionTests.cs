/*
 * Tests of computer actions. Each test builds a case, runs a start, computer action, end workflow
 * on it through Run, and then checks the step's result in TEXT5 and what the action left behind:
 * new items, files, field values, or mails in the pickup folder. A test names the action by a
 * service file name (the default actions or the PDF actions) or by a URL of a local Listener that
 * serves a WSDL and SOAP answers or plain text. CreateApp writes one settings file per process,
 * under a lock. The file turns digital sending on, sets a pickup folder and gives a PDF conversion
 * URL on a free port. The PDF tests start PdfConversionServer on that URL only while the action
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.Stubs;
using Xunit;
using static Dorneno.Tests.TestApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.Tests
{
    /// <summary>
    /// Computer actions: a workflow start - computer action - end runs the action of the
    /// link's WEBCALL_* memo on a case when it starts.
    /// </summary>
    public class ComputerActionTests
    {
        /// <summary>
        /// Given as the whole WEBCALL_URL, with no host, unlike the Listener tests, which pass full
        /// URLs.
        /// </summary>
        private const string C_DEFAULT = "DefaultComputerActions.asmx";
        private const string C_PDF = "DornenoPDFConversion.asmx";

        /// <summary>The link instance and the computer-action path: the first two parameters of the default actions.</summary>
        private const string C_CONTEXT = "=WORKFLOWLINKINSTANCE.ITEM_KEY\r\n=CA_PATH\r\n";

        /// <summary>
        /// Guards the one-time creation of the settings file and the PDF URL when CreateApp runs on
        /// more than one thread.
        /// </summary>
        private static readonly object s_SettingsLock = new object();
        private static string s_sSettingsFile;
        /// <summary>
        /// Set together with the settings file, so the PDF tests start their server at exactly the
        /// URL the settings name.
        /// </summary>
        private static string s_sPdfConversionUrl;

        private readonly App m_App;

        public ComputerActionTests()
        {
            // Each test instance gets an App with its own unique current user. One test builds a
            // second App with another id.
            m_App = CreateApp("TESTS");
        }

        [Fact]
        public void CreateAnswerUsingRoleCopiesTheCaseWithTheRoleAndMergesTheTemplate()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // Two addresses in different roles, so the merge must pick only the addresses of the
            // role that is named.
            Address(diCase, "CAADDRESSEE", "Jansen");
            Address(diCase, "CASENDER", "Pietersen");
            string sTemplate = Template(".html", "<p>Answer to %SUBJECT1%%BEGIN:ADDRESS%, for %SURNAME%%END:ADDRESS%</p>");
            string sBook = Book("DOCUMENT");

            // The parameters are lines separated by CRLF. A line that starts with = is taken from
            // a field (here the case key); any other line is passed as written. After the context
            // lines come the item, the book, the template and the role.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateAnswerUsingRole", C_CONTEXT + "=ITEM_KEY\r\n" + sBook + "\r\n" + sTemplate + "\r\nCAADDRESSEE");

            // The result is the key of the new answer item.
            string sAnswer = Result(diStep);
            Assert.Equal(sBook, m_App.Item.GetItemParent(sAnswer));
            IDornenoItemBlob diFile = Files(sAnswer).Single();
            // The ADDRESS block is repeated only for the CAADDRESSEE address, so the sender's
            // surname does not appear.
            Assert.Equal("<p>Answer to " + Subject(diCase) + ", for Jansen</p>", File.ReadAllText(diFile.FilePath));
        }

        [Fact]
        public void CreateAnswerWithoutTemplateIsRefused()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            string sBook = Book("DOCUMENT");

            // The parameters stop after the book, so no template is given.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateAnswer", C_CONTEXT + "=ITEM_KEY\r\n" + sBook);

            Assert.Equal(string.Empty, Result(diStep));
            // The refused action creates nothing in the book.
            Assert.Equal(0, m_App.Item.CountChildren(sBook, "DOCUMENT", null));
        }

        [Fact]
        public void MergeWithTemplateUsingRoleStoresTheMergedRtfAsAFileOfTheCase()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            Address(diCase, "CAADDRESSEE", "Jansen");
            // The braces in the surname show how RTF special characters come out of the merge.
            Address(diCase, "CASENDER", "Pietersen {sr}");
            string sTemplate = Template(".rtf", "{\\rtf1 %SUBJECT1%%BEGIN:ADDRESS% from %SURNAME%%END:ADDRESS%}");

            // The parameters are the item, the template and the role. No book is given, so the
            // merged file goes to the case itself.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "MergeWithTemplateUsingRole", C_CONTEXT + "=ITEM_KEY\r\n" + sTemplate + "\r\nCASENDER");

            Assert.Equal("True", Result(diStep));
            IDornenoItemBlob diFile = Files(diCase.ItemKey).Single();
            // The stored file name ends in .doc although the template is .rtf.
            Assert.EndsWith(".doc", diFile.FileName);
            // The braces in the merged value are escaped as \{ and \}, while the braces of the
            // template itself stay as written.
            Assert.Equal("{\\rtf1 " + Subject(diCase) + " from Pietersen \\{sr\\}}", File.ReadAllText(diFile.FilePath));
        }

        [Fact]
        public void MergeWithTemplateWithoutItemIsRefused()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            string sTemplate = Template(".html", "<p>%SUBJECT1%</p>");

            // The line after the context, the item, is empty.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "MergeWithTemplate", C_CONTEXT + "\r\n" + sTemplate);

            Assert.Equal("False", Result(diStep));
            Assert.Empty(Files(diCase.ItemKey));
        }

        [Fact]
        public void CreateHtmlEmailingUsingRoleMailsTheRoleWithTheFile()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // Unique surnames give unique e-mail addresses, so mails that other tests leave in the
            // shared pickup folder do not match.
            string sAddressee = Address(diCase, "CAADDRESSEE", Unique("Jansen"));
            string sSender = Address(diCase, "CASENDER", Unique("Pietersen"));
            StoreFile(diCase.ItemKey, "letter.txt", "The letter");
            string sTemplate = Template(".html", "<p>About %SUBJECT1%</p>");

            // After the item and the template come the sender name, the mail subject, a flag, the
            // reply address and the role.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateHtmlEmailingUsingRole", C_CONTEXT + "=ITEM_KEY\r\n" + sTemplate + "\r\nThe team\r\nYour case\r\n1\r\nreply@example.org\r\nCAADDRESSEE");

            Assert.Equal("True", Result(diStep));
            // Exactly one mail goes to the role's address, and none goes to the address of the
            // other role.
            string sMail = Assert.Single(Mails(sAddressee));
            Assert.Contains("Subject: Your case", sMail);
            Assert.Contains("Reply-To: reply@example.org", sMail);
            Assert.Contains("<p>About " + Subject(diCase) + "</p>", sMail);
            // The case's stored file is attached under its shown name.
            Assert.Contains("filename=letter.txt", sMail);
            Assert.Empty(Mails(sSender));
        }

        [Fact]
        public void CreateHtmlEmailingWithoutItemIsRefused()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            string sAddressee = Address(diCase, "CAADDRESSEE", Unique("Jansen"));
            string sTemplate = Template(".html", "<p>About %SUBJECT1%</p>");

            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateHtmlEmailing", C_CONTEXT + "\r\n" + sTemplate + "\r\nThe team\r\nYour case\r\n0\r\nreply@example.org");

            Assert.Equal("False", Result(diStep));
            Assert.Empty(Mails(sAddressee));
        }

        [Fact]
        public void CreateNewItemAndHtmlEmailingMailsTheCopyWithItsFileAndReplyTo()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            string sAddressee = Address(diCase, "CAADDRESSEE", Unique("Jansen"));
            StoreFile(diCase.ItemKey, "letter.txt", "The letter");
            string sTemplate = Template(".html", "<p>Copy of %SUBJECT1%</p>");
            string sBook = Book("DOCUMENT");

            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateNewItemAndHtmlEmailing", C_CONTEXT + "=ITEM_KEY\r\n" + sBook + "\r\n" + sTemplate + "\r\nThe team\r\nYour copy\r\n1\r\nreply@example.org");

            Assert.Equal("True", Result(diStep));
            // Exactly one new document is created in the book.
            Assert.Equal(1, m_App.Item.CountChildren(sBook, "DOCUMENT", null));
            string sMail = Assert.Single(Mails(sAddressee));
            Assert.Contains("Reply-To: reply@example.org", sMail);
            // The From header joins the sender name and the reply address.
            Assert.Contains("From: \"The team\" <reply@example.org>", sMail);
            Assert.Contains("filename=letter.txt", sMail);
        }

        [Fact]
        public void CreateNewItemAndHtmlEmailingWithoutBookIsRefused()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            string sAddressee = Address(diCase, "CAADDRESSEE", Unique("Jansen"));
            string sTemplate = Template(".html", "<p>Copy of %SUBJECT1%</p>");

            // The book line is empty (two CRLFs in a row).
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateNewItemAndHtmlEmailing", C_CONTEXT + "=ITEM_KEY\r\n\r\n" + sTemplate + "\r\nThe team\r\nYour copy\r\n0\r\nreply@example.org");

            Assert.Equal("False", Result(diStep));
            Assert.Empty(Mails(sAddressee));
        }

        [Fact]
        public void ChangeItemFieldValueSetsTheFieldAndTheLevelBelowFromTheTable()
        {
            // The values come in pairs: (NL, null) is the level 1 value NL, and (NL, Utrecht) is
            // the level 2 value Utrecht below NL. BE is built the same way.
            string sTable = Table("NL", null, "NL", "Utrecht", "BE", null, "BE", "Brussels");
            DornenoItemDocument diCase = CaseWithTableFields(sTable);

            // The item line is empty, and the case's field still changes. The next lines give the
            // field TEXT2, the value NL and 0.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "ChangeItemFieldValue", C_CONTEXT + "\r\nTEXT2\r\nNL\r\n0");

            Assert.Equal("True", Result(diStep));
            Assert.Equal("NL", m_App.Item.QueryField("TEXT2", diCase.ItemKey));
            // The profile shows level 2 in TEXT3, so TEXT3 gets the level 2 value below NL.
            Assert.Equal("Utrecht", m_App.Item.QueryField("TEXT3", diCase.ItemKey));
        }

        [Fact]
        public void ChangeItemFieldValueWithoutFieldIsRefused()
        {
            DornenoItemDocument diCase = CaseWithTableFields(Table("NL", null, "NL", "Utrecht"));

            // Here the item is given but the field line is empty, and that is refused.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "ChangeItemFieldValue", C_CONTEXT + "=ITEM_KEY\r\n\r\nNL\r\n0");

            Assert.Equal("False", Result(diStep));
            // The refused action leaves TEXT2 empty.
            Assert.Equal(string.Empty, m_App.Item.QueryField("TEXT2", diCase.ItemKey));
        }

        [Fact]
        public void CreateItemAndStartWorkflowStartsTheStepsWorkflowOnANewItem()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            string sBook = Book("DOCUMENT");

            // The workflow to start is linked to the action link with WFLINKSTARTWF.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateItemAndStartWorkflow", C_CONTEXT + "=ITEM_KEY\r\n" + sBook, StartWorkflow());

            Assert.Equal("True", Result(diStep));
            // Exactly one document is created in the book, and the started workflow runs on it
            // (relation DOCUMENTWF).
            string sNewItem = Assert.Single(new DornenoItemGeneral(sBook, m_App).GetRelItemKeys("DOCUMENT", null, true));
            Assert.Equal(1, m_App.Item.CountChildren(sNewItem, "WORKFLOWINSTANCE", "DOCUMENTWF"));
        }

        [Fact]
        public void CreateItemAndStartWorkflowRunsInTheBackgroundForTheWebApplicationAndKeepsItsSetting()
        {
            App app = CreateApp("DECOSWEB");
            // Automatic workflow is turned off on this App to check that the action leaves the
            // setting as it found it.
            app.Config.DisableAutomaticWorkflow = true;
            DornenoItemDocument diCase = WorkflowBuilder.Document(app, Unique("Case "));
            string sBook = Book("DOCUMENT");

            // The started workflow is set to start in the background.
            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateItemAndStartWorkflow", C_CONTEXT + "=ITEM_KEY\r\n" + sBook, StartWorkflow(true), app);

            Assert.Equal("True", Result(diStep));
            Assert.True(app.Config.DisableAutomaticWorkflow);
            // Waits up to two minutes for background processes before looking for the workflow
            // instance.
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromMinutes(2)));
            // Reads through m_App, another App over the same data, so the new document is read
            // from the shared data and not from state held in app.
            string sNewItem = Assert.Single(new DornenoItemGeneral(sBook, m_App).GetRelItemKeys("DOCUMENT", null, true));
            Assert.Equal(1, m_App.Item.CountChildren(sNewItem, "WORKFLOWINSTANCE", "DOCUMENTWF"));
        }

        [Fact]
        public void CreateItemAndStartWorkflowWithoutBookIsRefused()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));

            IDornenoItem diStep = Run(diCase, C_DEFAULT, "CreateItemAndStartWorkflow", C_CONTEXT + "=ITEM_KEY\r\n", StartWorkflow());

            Assert.Equal("False", Result(diStep));
        }

        [Fact]
        public void SendDocumentsDigitallyMailsTheFileToTheLinkedAddress()
        {
            IDornenoItem diDossier = Dossier();
            string sAddress = Address(diDossier, "CAADDRESSEE", Unique("Jansen"));
            // The apostrophe in the file name must survive into the attachment header.
            StoreFile(diDossier.ItemKey, "decision's.txt", "The decision");

            // SendDocumentsDigitally takes only the item, without the context lines.
            IDornenoItem diStep = Run(diDossier, C_DEFAULT, "SendDocumentsDigitally", "=ITEM_KEY");

            Assert.Equal("True", Result(diStep));
            // The test waits for background processes before it reads the pickup folder.
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromMinutes(2)));
            string sMail = Assert.Single(Mails(sAddress));
            Assert.Contains("content-disposition: attachment; filename=decision's.txt", sMail, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void SendDocumentsDigitallyWithoutItemIsRefused()
        {
            IDornenoItem diDossier = Dossier();
            string sAddress = Address(diDossier, "CAADDRESSEE", Unique("Jansen"));
            StoreFile(diDossier.ItemKey, "decision.txt", "The decision");

            IDornenoItem diStep = Run(diDossier, C_DEFAULT, "SendDocumentsDigitally", string.Empty);

            Assert.Equal("False", Result(diStep));
            // The test still waits, so a late mail would be found and fail the test.
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromMinutes(2)));
            Assert.Empty(Mails(sAddress));
        }

        [Fact]
        public void ConvertToPDFAddsThePdfOfTheCasesFile()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            StoreFile(diCase.ItemKey, "letter.html", "<h1>The letter</h1>");

            IDornenoItem diStep;
            // The server runs only while the action runs and is disposed before the assertions.
            using (new PdfConversionServer(s_sPdfConversionUrl))
            {
                // The parameters are the item, the description stored in the new file's TEXT1, a
                // user name and 0.
                diStep = Run(diCase, C_PDF, "ConvertToPDF", "=ITEM_KEY\r\nThe letter as PDF\r\ntester\r\n0");
            }

            // The result is the key of the new PDF BLOB.
            IDornenoItemBlob diPdf = Files(diCase.ItemKey).Single(f => f.ItemKey == Result(diStep));
            // The PDF keeps the base name of its source: letter.html becomes letter.pdf.
            Assert.Equal("letter.pdf", diPdf.FileName);
            Assert.Equal("The letter as PDF", DornenoGlobal.ConvertNullAndTrim(diPdf.ItemDataRow["TEXT1"]));
            Assert.StartsWith("%PDF", File.ReadAllText(diPdf.FilePath));
            // The source file stays, so the case has two files.
            Assert.Equal(2, Files(diCase.ItemKey).Count());
        }

        [Fact]
        public void ConvertToPDFInPlaceMakesThePdfTheNewVersionOfTheFile()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            string sFile = StoreFile(diCase.ItemKey, "notes.txt", "Some notes");
            // The stored path of the text file is read before the conversion, so the old version
            // can be checked afterwards.
            string sOldPath = new DornenoItemBlob { Application = m_App, ItemKey = sFile }.FilePath;

            IDornenoItem diStep;
            using (new PdfConversionServer(s_sPdfConversionUrl))
            {
                diStep = Run(diCase, C_PDF, "ConvertToPDFInPlace", "=ITEM_KEY\r\n\r\ntester\r\n0\r\n0");
            }

            // In place, the result is the key of the same BLOB, and the case keeps a single file.
            Assert.Equal(sFile, Result(diStep));
            IDornenoItemBlob diPdf = Files(diCase.ItemKey).Single();
            Assert.Equal("notes.pdf", diPdf.FileName);
            Assert.StartsWith("%PDF", File.ReadAllText(diPdf.FilePath));
            // The file at the old path still holds the text, so the earlier version is kept on
            // disk.
            Assert.Equal("Some notes", File.ReadAllText(sOldPath));
        }

        [Fact]
        public void ConvertToPDFWithoutSourceIsRefused()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            StoreFile(diCase.ItemKey, "letter.html", "<h1>The letter</h1>");

            IDornenoItem diStep;
            using (new PdfConversionServer(s_sPdfConversionUrl))
            {
                // The first parameter, the source item, is empty.
                diStep = Run(diCase, C_PDF, "ConvertToPDF", "\r\nThe letter as PDF\r\ntester\r\n0");
            }

            Assert.Equal(string.Empty, Result(diStep));
            // Nothing is added: the case still has only its original file.
            Assert.Single(Files(diCase.ItemKey));
        }

        [Fact]
        public void ComputerActionAtAnotherUrlCallsTheSoapServiceOfItsWsdl()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // A fractional number checks that a double parameter keeps its value on the way
            // through SOAP.
            diCase.ItemDataRow["NUM1"] = 80.5;
            diCase.Commit();
            // GET requests receive the WSDL; posted requests receive the Greet answer.
            using (Listener service = new Listener(request => request.HttpMethod == "GET" ? Wsdl(request.Url) : SoapAnswer(request)))
            {
                // The lines =SUBJECT1, 3 and =NUM1 fill the WSDL's name, count and fee in that
                // order.
                IDornenoItem diStep = Run(diCase, service.Url + "Greeter.asmx", "Greet", "=SUBJECT1\r\n3\r\n=NUM1");

                // The int and the double come through typed: "x3 80.5".
                Assert.Equal("Hello " + Subject(diCase) + " x3 80.5", Result(diStep));
                Assert.Contains(" - OK", diStep.Memo);
                // The last request carries the SOAPAction of the WSDL binding.
                Assert.Contains("SOAPAction: \"urn:greeter/Greet\"", service.Requests.Last());
            }
        }

        [Fact]
        public void WebCallPutsTheEncodedParametersIntoTheUrl()
        {
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case"));
            using (Listener site = new Listener(request => "name=" + request.QueryString["name"] + ";city=" + request.QueryString["city"]))
            {
                // Type 1 is a web call: the parameters replace <1> and <2> in the URL,
                // URL-encoded.
                IDornenoItem diStep = Run(diCase, site.Url + "call?name=<1>&city=<2>", string.Empty, "=SUBJECT1\r\nUtrecht<script>alert(1)</script>", iWebCallType: 1);

                // The listener's QueryString decodes the values, so the result equals them as
                // written, markup included.
                Assert.Equal("name=" + Subject(diCase) + ";city=Utrecht<script>alert(1)</script>", Result(diStep));
                Assert.Contains(" - OK", diStep.Memo);
            }
        }

        /// <summary>
        /// Runs a workflow start - computer action - end on the case: the computer action link
        /// gets the WEBCALL_* memo as the workflow import writes it (and the workflow to start).
        /// </summary>
        /// <returns>The computer-action step, read anew.</returns>
        private IDornenoItem Run(IDornenoItem diCase, string sUrl, string sMethod, string sParameters, string sStartWorkflowKey = null, App app = null, int iWebCallType = 0)
        {
            // With no app given, the test's own App runs the workflow.
            app = app ?? m_App;
            // The workflow is made for the case's item type, so LinkWorkflow can start it on the
            // case.
            WorkflowBuilder wf = new WorkflowBuilder(app, Unique("Computer action "), diCase.ItemType);
            DornenoItemWFLink diStart = wf.Link(LinkType.Start);
            DornenoItemWFLink diAction = wf.Link(LinkType.ComputerAction, sMethod);
            DornenoItemWFLink diEnd = wf.Link(LinkType.End);
            wf.Connect(diStart, diAction, diEnd);
            // The URL and parameters are XML-encoded. CR is written as &#xD; because an XML parser
            // turns CRLF into LF, which would change the line breaks between parameters. The
            // method name is not encoded.
            app.Item.AppendXmlDataInToMemo(diAction.ItemKey, "<WEBCALL_TYPE>" + iWebCallType + "</WEBCALL_TYPE><WEBCALL_URL>" + DornenoGlobal.XmlEncode(sUrl)
                + "</WEBCALL_URL><WEBCALL_METHODNAME>" + sMethod + "</WEBCALL_METHODNAME><WEBCALL_PARAMETERS>" + DornenoGlobal.XmlEncode(sParameters).Replace("\r", "&#xD;") + "</WEBCALL_PARAMETERS>");
            if (sStartWorkflowKey != null)
            {
                diAction.LinkItemByKey(sStartWorkflowKey, "WFLINKSTARTWF", false, "WORKFLOW");
            }

            // LinkWorkflow gives an empty string on success. The step it creates can be read right
            // after the call.
            Assert.Equal(string.Empty, ((AppWorkFlow)app.WorkFlow).LinkWorkflow(DornenoItem.DornenoItem.GetIDornenoItemFromKey(diCase.ItemKey, app), wf.Key));

            // The action link must have exactly one instance, found through WFLINKORIGINAL.
            string sStep = Assert.Single(new DornenoItemWFLink(diAction.ItemKey, app).GetRelItemKeys("WORKFLOWLINKINSTANCE", "WFLINKORIGINAL", true));
            // The step is read through m_App even when another App ran it, so its saved data is
            // read.
            return DornenoItem.DornenoItem.GetIDornenoItemFromKey(sStep, m_App);
        }

        /// <summary>The result of the step (TEXT5).</summary>
        private static string Result(IDornenoItem diStep)
        {
            // Null becomes an empty string and the value is trimmed, so a step with no result
            // compares equal to "".
            return DornenoGlobal.ConvertNullAndTrim(diStep.ItemDataRow["TEXT5"]);
        }

        private string Subject(IDornenoItem diItem)
        {
            // Reads the stored subject, so expectations use what was actually saved.
            return m_App.Item.QueryField("SUBJECT1", diItem.ItemKey);
        }

        /// <summary>A book of a type of items; returns its key.</summary>
        private string Book(string sItemType)
        {
            DornenoItemGeneral diBook = new DornenoItemGeneral(null, m_App);
            // A CONTAINER under DOCUMENTMENU. ITEMTYPE_KEY2 names the item type the book holds.
            diBook.NewItem("DOCUMENTMENU", "CONTAINER");
            diBook.ItemDataRow["TEXT1"] = Unique("Book ");
            diBook.ItemDataRow["ITEMTYPE_KEY2"] = sItemType;
            diBook.Commit();
            return diBook.ItemKey;
        }

        /// <summary>An address related to the item in a role (as the parent of the relation); returns its e-mail address.</summary>
        private string Address(IDornenoItem diItem, string sRole, string sSurname)
        {
            DornenoItemGeneral diAddress = new DornenoItemGeneral(null, m_App);
            diAddress.NewItem("ADDRESSMENU", "ADDRESS");
            diAddress.ItemDataRow["SURNAME"] = sSurname;
            // Spaces and braces are dropped from the surname: "Name {sr}" becomes Namesr before
            // the fixed domain.
            diAddress.ItemDataRow["EMAIL1"] = sSurname.Replace(" ", string.Empty).Replace("{", string.Empty).Replace("}", string.Empty) + "@example.org";
            diAddress.Commit();
            // The role is used as the relation type, with the case as the parent.
            new DornenoItemGeneral(diItem.ItemKey, m_App).LinkItemByKey(diAddress.ItemKey, sRole, true, "ADDRESS");
            return DornenoGlobal.ConvertNullAndTrim(diAddress.ItemDataRow["EMAIL1"]);
        }

        /// <summary>A file of the item in the file store; returns the key of its BLOB.</summary>
        private string StoreFile(string sItemKey, string sFileName, string sContent)
        {
            // The temporary file keeps the extension, which the PDF server uses to accept or
            // refuse the file.
            string sFile = Path.Combine(Path.GetTempPath(), Unique("file") + Path.GetExtension(sFileName));
            File.WriteAllText(sFile, sContent);
            DornenoItemBlob diBlob = new DornenoItemBlob { Application = m_App };
            diBlob.NewItem(sItemKey, "BLOB");
            // sFileName becomes the file's shown name, which the tests assert on, such as
            // letter.txt.
            diBlob.StoreFile(sItemKey, sFile, sFileName);
            // The temporary file can go: later reads use the BLOB's own FilePath.
            File.Delete(sFile);
            return diBlob.ItemKey;
        }

        /// <summary>The files (BLOBs) of an item.</summary>
        private IEnumerable<IDornenoItemBlob> Files(string sItemKey)
        {
            // ToList reads the keys at call time, and each key is loaded as a BLOB item.
            return new DornenoItemGeneral(sItemKey, m_App).GetRelItemKeys("BLOB", null, true)
                .Select(sKey => (IDornenoItemBlob)DornenoItem.DornenoItem.GetIDornenoItemFromKey(sKey, m_App, "BLOB")).ToList();
        }

        /// <summary>A TEMPLATE item with its file in the template folder; returns its key.</summary>
        private string Template(string sExtension, string sContent)
        {
            string sFileName = Unique("template") + sExtension;
            // The template file goes to the folder named by the settings. The TEMPLATE item refers
            // to it only by the file name in SUBJECT2.
            string sFolder = Path.Combine(m_App.Config.SettingsFolder, m_App.Config.DotRoot);
            Directory.CreateDirectory(sFolder);
            File.WriteAllText(Path.Combine(sFolder, sFileName), sContent);
            DornenoItemGeneral diTemplate = new DornenoItemGeneral(null, m_App);
            diTemplate.NewItem("TEMPLATES", "TEMPLATE");
            diTemplate.ItemDataRow["SUBJECT2"] = sFileName;
            diTemplate.Commit();
            return diTemplate.ItemKey;
        }

        /// <summary>A table of two levels; its values as pairs: the level 1 value (TEXT1) and the level 2 value below it (TEXT2), null for a level 1 value.</summary>
        private string Table(params string[] asValues)
        {
            DornenoItemTable diTable = new DornenoItemTable(null, m_App);
            diTable.NewItem(null, Unique("Places "));
            // Steps by two, so an odd number of arguments reads past the end of the array and
            // throws.
            for (int i = 0; i < asValues.Length; i += 2)
            {
                DornenoItemGeneral diValue = new DornenoItemGeneral(null, m_App);
                diValue.NewItem(diTable.ItemKey, DornenoItemTable.C_VALUE_TYPE);
                // (NL, Utrecht) gives SUBJECT1 Utrecht and NUM1 2; (NL, null) gives SUBJECT1 NL
                // and NUM1 1.
                diValue.ItemDataRow["SUBJECT1"] = asValues[i + 1] ?? asValues[i];
                diValue.ItemDataRow["TEXT1"] = asValues[i];
                diValue.ItemDataRow["TEXT2"] = asValues[i + 1];
                diValue.ItemDataRow["NUM1"] = asValues[i + 1] == null ? 1 : 2;
                diValue.Commit();
            }
            return diTable.ItemKey;
        }

        /// <summary>A case whose profile shows level 1 of the table in TEXT2 and level 2 in TEXT3.</summary>
        private DornenoItemDocument CaseWithTableFields(string sTable)
        {
            string sProfile = Unique("CAPROFILE");
            foreach (string sField in new[] { "TEXT2", "TEXT3" })
            {
                // The profile fields are written straight into the table with SQL parameters:
                // TEXT2 is bound to level 1 of the table and TEXT3 to level 2.
                m_App.DataConn.SqlExec("INSERT INTO ITEMPROFILEFIELD (ITEMPROFILE_KEY, FIELD, TABLE_KEY, TABLELEVEL, USED_LEN, FORM_SEQUENCE) VALUES (@profile, @field, @table, @level, 50, 1)",
                    DornenoApp.Db.Index.A1_IX, "@profile", sProfile, "@field", sField, "@table", sTable, "@level", sField == "TEXT2" ? 1 : 2);
            }
            DornenoItemDocument diCase = WorkflowBuilder.Document(m_App, Unique("Case "));
            // The case shows its fields through the new profile.
            diCase.ItemDataRow["ITEMPROFILE_KEY"] = sProfile;
            diCase.Commit();
            return diCase;
        }

        /// <summary>A workflow (start - end) to start on new items, started in the background (NUM2) when asked; returns its key.</summary>
        private string StartWorkflow(bool bAsynchronous = false)
        {
            WorkflowBuilder wf = new WorkflowBuilder(m_App, Unique("Started "));
            // The start setting is committed before the links are added.
            wf.Workflow.ASyncStartSetting = bAsynchronous ? ASyncSettings.Asynchronous : ASyncSettings.Synchronous;
            wf.Workflow.Commit();
            wf.Connect(wf.Link(LinkType.Start), wf.Link(LinkType.End));
            return wf.Key;
        }

        /// <summary>
        /// A case (CADOSSIER) in a book with background preprocessing, whose type may relate to
        /// documents: what SendDocumentsDigitally asks for.
        /// </summary>
        private IDornenoItem Dossier()
        {
            // IGNORE lets a repeated run succeed when the relation type row already exists.
            m_App.DataConn.SqlExec("INSERT IGNORE INTO RELTYPE (RELTYPE_KEY, PARENT_TYPE, CHILD_TYPE) VALUES ('CADOSSIERDOCUMENT', 'CADOSSIER', 'DOCUMENT')");
            DornenoItemGeneral diBook = new DornenoItemGeneral(null, m_App);
            diBook.NewItem("DOCUMENTMENU", "CONTAINER");
            diBook.ItemDataRow["TEXT1"] = Unique("Dossiers ");
            // TEXT2 holds the book property as its enum name, which makes the book preprocess in
            // the background.
            diBook.ItemDataRow["TEXT2"] = App.BookProperty.BOOK_PROP_BACKGROUND_PREPROCESS.ToString();
            diBook.ItemDataRow["ITEMTYPE_KEY2"] = "CADOSSIER";
            diBook.Commit();
            DornenoItemGeneral diDossier = new DornenoItemGeneral(null, m_App);
            diDossier.NewItem(diBook.ItemKey, "CADOSSIER");
            diDossier.ItemDataRow["SUBJECT1"] = Unique("Dossier ");
            diDossier.Commit();
            return diDossier;
        }

        /// <summary>The mails to an address in the pickup folder.</summary>
        private List<string> Mails(string sAddress)
        {
            // Matches on the To header line of the mails in the pickup folder.
            return TestApp.Mails(m_App.Config.MailPickupFolder, "To: " + sAddress);
        }

        /// <summary>
        /// An application over the settings file of these tests: the program's settings with
        /// digital sending on, a pickup folder of their own and the PDF conversion server on a free
        /// port; a current user, and the test types as file and workflow item types.
        /// </summary>
        private static App CreateApp(string sAppId)
        {
            lock (s_SettingsLock)
            {
                if (s_sSettingsFile == null)
                {
                    // The port is picked before the settings are written, because the PDF URL is
                    // saved in them.
                    s_sPdfConversionUrl = "http://127.0.0.1:" + FreePort() + "/DornenoPDFConversion/";
                    XmlDocument xdSettings = new XmlDocument();
                    xdSettings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Config.C_SETTINGS_FILE));
                    // Adds three appSettings entries to the program's own settings.
                    foreach (string[] asSetting in new[] { new[] { "DigitallySendEnabled", "true" }, new[] { "MailPickupFolder", "mail-computeractions" }, new[] { "PdfConversionUrl", s_sPdfConversionUrl } })
                    {
                        XmlElement xeSetting = xdSettings.CreateElement("add");
                        xeSetting.SetAttribute("key", asSetting[0]);
                        xeSetting.SetAttribute("value", asSetting[1]);
                        xdSettings.SelectSingleNode("/configuration/appSettings").AppendChild(xeSetting);
                    }
                    // Saved beside the program's settings, so this test class's changes stay out
                    // of the original file.
                    s_sSettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComputerActionTests.config");
                    xdSettings.Save(s_sSettingsFile);
                }
            }
            // Each App reads the shared settings file written above.
            App app = new App(sAppId, s_sSettingsFile);
            string sUserName = Unique("ca");
            WorkflowBuilder.User(app, sUserName, "Tester");
            app.User = new DornenoUser(app, sUserName);
            // Appends to the '|'-separated list, so dossiers can carry workflows.
            app.WorkflowMainItemTypes += "CADOSSIER|";
            return app;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and released for a server to
            // bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary>The WSDL of the greeter service: Greet(string name, int count, double fee) gives a string.</summary>
        private static string Wsdl(Uri uri)
        {
            // The service address is the request URL without its query: a request for
            // Greeter.asmx?WSDL gives Greeter.asmx, so the SOAP call comes back to the same
            // listener.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<wsdl:definitions xmlns:wsdl=\"http://schemas.xmlsoap.org/wsdl/\" xmlns:soap=\"http://schemas.xmlsoap.org/wsdl/soap/\" xmlns:s=\"http://www.w3.org/2001/XMLSchema\" xmlns:tns=\"urn:greeter\" targetNamespace=\"urn:greeter\">"
                + "<wsdl:types><s:schema elementFormDefault=\"qualified\" targetNamespace=\"urn:greeter\">"
                + "<s:element name=\"Greet\"><s:complexType><s:sequence><s:element minOccurs=\"0\" name=\"name\" type=\"s:string\"/><s:element name=\"count\" type=\"s:int\"/><s:element name=\"fee\" type=\"s:double\"/></s:sequence></s:complexType></s:element>"
                + "<s:element name=\"GreetResponse\"><s:complexType><s:sequence><s:element minOccurs=\"0\" name=\"GreetResult\" type=\"s:string\"/></s:sequence></s:complexType></s:element>"
                + "</s:schema></wsdl:types>"
                + "<wsdl:message name=\"GreetSoapIn\"><wsdl:part name=\"parameters\" element=\"tns:Greet\"/></wsdl:message>"
                + "<wsdl:message name=\"GreetSoapOut\"><wsdl:part name=\"parameters\" element=\"tns:GreetResponse\"/></wsdl:message>"
                + "<wsdl:portType name=\"GreeterSoap\"><wsdl:operation name=\"Greet\"><wsdl:input message=\"tns:GreetSoapIn\"/><wsdl:output message=\"tns:GreetSoapOut\"/></wsdl:operation></wsdl:portType>"
                + "<wsdl:binding name=\"GreeterSoap\" type=\"tns:GreeterSoap\"><soap:binding transport=\"http://schemas.xmlsoap.org/soap/http\"/>"
                + "<wsdl:operation name=\"Greet\"><soap:operation soapAction=\"urn:greeter/Greet\" style=\"document\"/><wsdl:input><soap:body use=\"literal\"/></wsdl:input><wsdl:output><soap:body use=\"literal\"/></wsdl:output></wsdl:operation></wsdl:binding>"
                + "<wsdl:service name=\"Greeter\"><wsdl:port name=\"GreeterSoap\" binding=\"tns:GreeterSoap\"><soap:address location=\"" + uri.GetLeftPart(UriPartial.Path) + "\"/></wsdl:port></wsdl:service>"
                + "</wsdl:definitions>";
        }

        /// <summary>The answer of the greeter service to a posted Greet: "Hello name xcount fee".</summary>
        private static string SoapAnswer(HttpListenerRequest request)
        {
            XmlDocument xdRequest = new XmlDocument();
            xdRequest.Load(request.InputStream);
            XmlNamespaceManager ns = new XmlNamespaceManager(xdRequest.NameTable);
            ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("g", "urn:greeter");
            // Reads name, count and fee in the urn:greeter namespace, so a subject, 3 and 80.5
            // give "Hello <subject> x3 80.5".
            string sResult = "Hello " + xdRequest.SelectSingleNode("//g:Greet/g:name", ns).InnerText + " x" + xdRequest.SelectSingleNode("//g:Greet/g:count", ns).InnerText + " " + xdRequest.SelectSingleNode("//g:Greet/g:fee", ns).InnerText;
            // The result is XML-encoded, so characters in the subject cannot break the envelope.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<GreetResponse xmlns=\"urn:greeter\"><GreetResult>" + DornenoGlobal.XmlEncode(sResult) + "</GreetResult></GreetResponse></soap:Body></soap:Envelope>";
        }

        /// <summary>
        /// A web server on 127.0.0.1 (a free port) that plays a remote service: it answers each
        /// request with the text the function gives and keeps the requests (their headers).
        /// </summary>
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener m_Listener = new HttpListener();
            private readonly Func<HttpListenerRequest, string> m_fAnswer;

            public Listener(Func<HttpListenerRequest, string> fAnswer)
            {
                m_fAnswer = fAnswer;
                // A free port with a trailing slash. HttpListener needs the slash on a prefix, and
                // callers append paths to Url.
                Url = "http://127.0.0.1:" + FreePort() + "/";
                m_Listener.Prefixes.Add(Url);
                m_Listener.Start();
                // Requests are accepted one at a time through callbacks, re-armed in OnRequest.
                m_Listener.BeginGetContext(OnRequest, null);
            }

            public string Url { get; private set; }

            public List<string> Requests { get; } = new List<string>();

            public void Dispose()
            {
                m_Listener.Close();
            }

            private void OnRequest(IAsyncResult ar)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.EndGetContext(ar);
                    // The next accept starts before this request is handled, so a slow answer does
                    // not hold up the next request. After Close, EndGetContext throws, and the
                    // callback returns without answering.
                    m_Listener.BeginGetContext(OnRequest, null);
                }
                catch (Exception)
                {
                    return;
                }
                // Callbacks can run at the same time on pool threads, so additions to the list are
                // serialized.
                lock (Requests)
                {
                    // Each request is kept as its headers, one "Name: value" per line, which the
                    // SOAPAction assertion searches.
                    Requests.Add(string.Join("\n", context.Request.Headers.AllKeys.Select(k => k + ": " + context.Request.Headers[k])));
                }
                byte[] abAnswer = Encoding.UTF8.GetBytes(m_fAnswer(context.Request));
                // Every answer is sent as XML, including the plain text of the web call test.
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(abAnswer, 0, abAnswer.Length);
                context.Response.Close();
            }
        }
    }
}
