/*
 * Runs the decision-making workflow of a proposal document end to end against the test database.
 * Each test builds its own users, roles, chapter sets, step actions and a proposal in a
 * decision-making book through the static helpers. It then plays the steps as the forms would:
 * Handle and Vote switch app.User to the acting user before committing, and Open and Activities
 * read back the workflow link instances to check which steps are active and what the proposal's
 * fields show. Tests that need other settings get their own App from AppWith, which writes an
 * edited copy of the settings file. Dispose waits for background processes and then deletes those
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoItems;
using Xunit;
using static Dorneno.Tests.TestApp;

namespace Dorneno.Tests
{
    /// <summary>
    /// Dispose runs after each test, because xUnit builds a new instance of the class for every
    /// test.
    /// </summary>
    public class DecisionMakingTests : IDisposable
    {
        private readonly App m_App = TestApp.Create();

        /// <summary>
        /// Settings files written by AppWith for this test; Dispose deletes them.
        /// </summary>
        private readonly List<string> m_lstSettingsFiles = new List<string>();

        public void Dispose()
        {
            // Background processes started in a test may still read a settings file, so the wait
            // comes before the delete. The result of the wait is not checked here.
            DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromSeconds(120));
            m_lstSettingsFiles.ForEach(System.IO.File.Delete);
        }

        [Fact]
        public void ConceptActivityAndChaptersWithTheirDefaultTextAreLinkedToTheProposal()
        {
            // The concept's TEXT3 is compared with the current user's full name, so a current user
            // must exist first.
            NewCurrentUser(m_App);
            DornenoItemTable diChapterSet = ChapterSet(m_App, "Inleiding", "Besluit");
            DefaultText(m_App, diChapterSet, "Inleiding", "<p>Het college besluit</p>");
            DecisionActions(m_App);
            // The book carries the chapter set but no board role, and approval is not skipped.
            DornenoItemDocument diProposal = Proposal(m_App, diChapterSet.ItemKey, null, false);

            new ODecisionMakingWFInstance(null, m_App).LinkManualWFandChapters(diProposal);

            // Exactly one activity exists after linking, and it is the concept.
            IDecisionMakingWFLinkInstance diConcept = Assert.Single(Activities(m_App, diProposal));
            Assert.Equal(DecisionMakingLinkType.Concept, diConcept.DecisionMakingLinkInstanceType);
            Assert.Equal(m_App.User.FullName, Field(diConcept, "TEXT3"));
            Assert.Equal(Title(m_App, "DECISIONMAKING_CONCEPT"), Field(diConcept, "TEXT7"));
            // The chapter items follow the order of the chapter set. Only the first chapter has a
            // default text; the second gets an empty memo.
            string[] asChapters = diProposal.GetRelItemKeys("DECISIONCHAPTER", null, true);
            Assert.Equal(new[] { "Inleiding", "Besluit" }, asChapters.Select(k => m_App.Item.QueryField("TEXT1", k)).ToArray());
            Assert.Contains("Het college besluit", m_App.Item.GetMemoDataFromXml(asChapters[0], Dorneno.DornenoApp.Item.MemoNode.MemoData, string.Empty));
            Assert.Equal(string.Empty, m_App.Item.GetItemMemo(asChapters[1]));

            // The proposal is marked processed first, so the check below shows that linking a
            // feedback step resets PROCESSED to "N".
            diProposal.ItemDataRow["PROCESSED"] = "1";
            diProposal.Commit();
            m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Feedback);
            Assert.Equal("N", m_App.Item.QueryField("PROCESSED", diProposal.ItemKey));
        }

        [Fact]
        public void EachRoleOfTheRouteApprovesInTurnAndARejectionGivesTheCreatorANewConcept()
        {
            string sCreator = NewCurrentUser(m_App);
            DecisionActions(m_App);
            // Each approver gets a role of their own, so the route below holds two roles, first
            // then second.
            string sFirst = Member(m_App, Unique("Approvers "), out string sFirstKey), sSecond = Member(m_App, Unique("Approvers "), out string sSecondKey);
            DornenoItemDocument diProposal = Proposal(m_App, null, null, false);
            string sRoute = ApprovalRoute(m_App, sFirstKey, sSecondKey);
            IDecisionMakingWFLinkInstance diConcept = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Concept);

            ((ODecisionMakingWFLinkInstance)diConcept).InitiateApprovalRouteAndHandleConcept(sRoute);
            // Starting the route closes the concept (MARK "Afgehandeld") and opens only the first
            // role's approval. The proposal's stage becomes "Accorderen".
            IDecisionMakingWFLinkInstance diApproval = Open(m_App, diProposal, DecisionMakingLinkType.ApproveReject).Single();
            Assert.Equal(DornenoUserRole.GetUserRoleNameFromKey(sFirstKey, m_App), Field(diApproval, "TEXT3"));
            Assert.Equal("Afgehandeld", m_App.Item.QueryField("MARK", diConcept.ItemKey));
            Assert.Equal("Accorderen", Stage(m_App, diProposal));
            // Outcome "1" in TEXT5 approves, and the approval moves on to the second role.
            Handle(m_App, diApproval, sFirst, "1");
            diApproval = Open(m_App, diProposal, DecisionMakingLinkType.ApproveReject).Single();
            Assert.Equal(DornenoUserRole.GetUserRoleNameFromKey(sSecondKey, m_App), Field(diApproval, "TEXT3"));
            // Outcome "0" rejects.
            Handle(m_App, diApproval, sSecond, "0");

            // After the rejection, the only open activity is a new concept for the creator. The
            // stage returns to "Concept", and the route instance is no longer linked to the
            // proposal.
            IDecisionMakingWFLinkInstance diNewConcept = Open(m_App, diProposal, null).Single();
            Assert.Equal(DecisionMakingLinkType.Concept, diNewConcept.DecisionMakingLinkInstanceType);
            Assert.Equal(new DornenoUser(m_App, sCreator).FullName, Field(diNewConcept, "TEXT3"));
            Assert.Equal("Concept", Stage(m_App, diProposal));
            Assert.Empty(diProposal.GetRelItemKeys("APPROVALROUTE", "APPROVALROUTEINSTANCE", true));
        }

        [Fact]
        public void EveryBoardMemberVotesAndADiscussionOutweighsTheOtherVotes()
        {
            string sCreator = NewCurrentUser(m_App);
            DecisionActions(m_App);
            // Three members share one board role, so one vote per member is expected.
            string sFirst = Member(m_App, Unique("Board "), out string sBoardKey), sSecond = Member(m_App, sBoardKey), sThird = Member(m_App, sBoardKey);
            // With approval skipped and a board role set, handling the concept goes straight to
            // the board.
            DornenoItemDocument diProposal = Proposal(m_App, null, sBoardKey, true);
            Handle(m_App, m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Concept), sCreator, null);
            // DecisionMakingLinkType.None is the type the board votes carry; Open counts three of
            // them.
            Assert.Equal(3, Open(m_App, diProposal, DecisionMakingLinkType.None).Count);

            Vote(m_App, diProposal, sFirst, "1", "Agreed");
            Vote(m_App, diProposal, sSecond, "0", null);
            // After two of three votes, FUNCTION is still empty: the decision waits for every
            // member.
            Assert.Equal(string.Empty, m_App.Item.QueryField("FUNCTION", diProposal.ItemKey));
            // The third vote is "2". Once it is in, no vote stays open, and FUNCTION becomes the
            // DECISION_DISCUSS text even though one vote approved and one rejected.
            Vote(m_App, diProposal, sThird, "2", null);

            Assert.Empty(Open(m_App, diProposal, DecisionMakingLinkType.None));
            Assert.Equal(m_App.LoadString("DECISION_DISCUSS", "NL"), m_App.Item.QueryField("FUNCTION", diProposal.ItemKey));
            // The notes given with the first vote end up in that vote's memo.
            Assert.Contains("Agreed", string.Join(" ", Activities(m_App, diProposal).Where(a => a.DecisionMakingLinkInstanceType == DecisionMakingLinkType.None).Select(a => a.Memo)));
        }

        [Fact]
        public void TheSecretaryMonitorsTheBoardThenSetsTheAgendaAndTheDecisionMonitorStaysUntilTheMeetingDecides()
        {
            string sSecretaries = Unique("Secretaries "), sMeeting = Unique("Meeting ");
            // The secretary and meeting role names come from these settings, and the activities
            // show the role name in TEXT3.
            App app = AppWith("ZTCSecretaryRole", sSecretaries, "ZTCProcessMeetingRole", sMeeting);
            string sCreator = NewCurrentUser(app);
            DecisionActions(app);
            string sBoardMember = Member(app, Unique("Board "), out string sBoardKey), sSecretary = Member(app, sSecretaries, out _), sChair = Member(app, sMeeting, out _);
            DornenoItemDocument diProposal = Proposal(app, null, sBoardKey, true);
            Handle(app, app.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Concept), sCreator, null);
            // Handling the concept opens a secretary monitor and a decision final monitor
            // alongside the board vote.
            Assert.Equal(sSecretaries, Field(Open(app, diProposal, DecisionMakingLinkType.SecretaryMonitor).Single(), "TEXT3"));
            Assert.Single(Open(app, diProposal, DecisionMakingLinkType.DecisionFinalMonitor));

            Vote(app, diProposal, sBoardMember, "1", null);
            // After the single vote, the secretary monitor is closed and an Agenderen activity is
            // open next to the final monitor. The types are sorted so the check does not depend on
            // the order the activities were made.
            Assert.Equal(new[] { DecisionMakingLinkType.Agenderen, DecisionMakingLinkType.DecisionFinalMonitor }, Open(app, diProposal, null).Select(a => a.DecisionMakingLinkInstanceType).OrderBy(t => t).ToArray());
            Assert.Equal("Agenderen", Stage(app, diProposal));
            IDecisionMakingWFLinkInstance diAgenda = Open(app, diProposal, DecisionMakingLinkType.Agenderen).Single();
            Assert.Equal(sSecretaries, Field(diAgenda, "TEXT3"));
            Handle(app, diAgenda, sSecretary, null);
            // Setting the agenda leaves the final monitor open and moves the stage to
            // "Vergaderen".
            Assert.Single(Open(app, diProposal, DecisionMakingLinkType.DecisionFinalMonitor));
            Assert.Equal("Vergaderen", Stage(app, diProposal));
            Handle(app, Open(app, diProposal, DecisionMakingLinkType.ProcessMeeting).Single(), sChair, "1");

            // The meeting outcome closes the final monitor, and only the FinalOutcome activity
            // stays open.
            Assert.Empty(Open(app, diProposal, DecisionMakingLinkType.DecisionFinalMonitor));
            Assert.Equal(DecisionMakingLinkType.FinalOutcome, Open(app, diProposal, null).Single().DecisionMakingLinkInstanceType);
        }

        [Fact]
        public void APostponedMeetingComesBackAtTheNextMeetingAndItsOutcomeEndsTheProposal()
        {
            string sMeeting = Unique("Meeting ");
            App app = AppWith("ZTCProcessMeetingRole", sMeeting);
            string sCreator = NewCurrentUser(app);
            DecisionActions(app);
            string sChair = Member(app, sMeeting, out _);
            // Neither board role nor approval applies, so the concept goes straight to the
            // meeting, assigned to the meeting role.
            DornenoItemDocument diProposal = Proposal(app, null, null, true);
            Handle(app, app.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Concept), sCreator, null);
            IDecisionMakingWFLinkInstance diMeeting = Open(app, diProposal, DecisionMakingLinkType.ProcessMeeting).Single();
            Assert.Equal(sMeeting, Field(diMeeting, "TEXT3"));
            Assert.Equal("Vergaderen", Stage(app, diProposal));

            // Outcome "2" postpones the meeting. A new meeting activity with another key opens,
            // the final monitor stays, and the proposal's TEXT4 shows the postpone text.
            Handle(app, diMeeting, sChair, "2");
            IDecisionMakingWFLinkInstance diNextMeeting = Open(app, diProposal, DecisionMakingLinkType.ProcessMeeting).Single();
            Assert.NotEqual(diMeeting.ItemKey, diNextMeeting.ItemKey);
            Assert.Single(Open(app, diProposal, DecisionMakingLinkType.DecisionFinalMonitor));
            Assert.Equal(app.LoadString("PROCESSMEETINGOUTCOME_POSTPONE", "NL"), app.Item.QueryField("TEXT4", diProposal.ItemKey));
            // Outcome "0" is then stored as approved without changes, which sets the stage to
            // "Besluit definitief".
            Handle(app, diNextMeeting, sChair, "0");

            Assert.Equal(app.LoadString("PROCESSMEETINGOUTCOME_APPROVEDWITHOUTCHANGES", "NL"), app.Item.QueryField("TEXT4", diProposal.ItemKey));
            Assert.Equal("Besluit definitief", Stage(app, diProposal));
            Assert.Equal(DecisionMakingLinkType.FinalOutcome, Open(app, diProposal, null).Single().DecisionMakingLinkInstanceType);
        }

        [Fact]
        public void ProposalGoesFromConceptThroughApprovalBoardAndMeetingToTheFinalDecision()
        {
            string sSecretaries = Unique("Secretaries "), sMeeting = Unique("Meeting ");
            App app = AppWith("ZTCSecretaryRole", sSecretaries, "ZTCProcessMeetingRole", sMeeting);
            string sCreator = NewCurrentUser(app);
            DecisionActions(app);
            string sApprover = Member(app, Unique("Approvers "), out string sApproversKey);
            string sBoard1 = Member(app, Unique("Board "), out string sBoardKey), sBoard2 = Member(app, sBoardKey);
            string sSecretary = Member(app, sSecretaries, out _), sChair = Member(app, sMeeting, out _);
            // The book has a one-chapter set and a board role, and approval is not skipped.
            DornenoItemDocument diProposal = Proposal(app, ChapterSet(app, "Besluit").ItemKey, sBoardKey, false);
            // A second document in the same case has its check-in/out status set. The final checks
            // show it is Allowed again once the decision ends.
            DornenoItemDocument diCaseDocument = InCase(app, diProposal);
            diCaseDocument.UpdateCheckInOutStatus(true);
            IDecisionMakingWFLinkInstance diConcept = app.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Concept);

            ((ODecisionMakingWFLinkInstance)diConcept).InitiateApprovalRouteAndHandleConcept(ApprovalRoute(app, sApproversKey));
            // Starting the route leaves work in background processes, which must finish within 120
            // seconds before the approval is handled.
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromSeconds(120)));
            Handle(app, Open(app, diProposal, DecisionMakingLinkType.ApproveReject).Single(), sApprover, "1");
            // After the single approval, the two board members each get a vote.
            Assert.Equal(2, Open(app, diProposal, DecisionMakingLinkType.None).Count);
            Vote(app, diProposal, sBoard1, "1", null);
            Vote(app, diProposal, sBoard2, "1", null);
            // Two approving votes set FUNCTION to the DECISION_APPROVED text.
            Assert.Equal(app.LoadString("DECISION_APPROVED", "NL"), app.Item.QueryField("FUNCTION", diProposal.ItemKey));
            Handle(app, Open(app, diProposal, DecisionMakingLinkType.Agenderen).Single(), sSecretary, null);
            Handle(app, Open(app, diProposal, DecisionMakingLinkType.ProcessMeeting).Single(), sChair, "0");

            // The final meeting outcome marks the proposal processed and links exactly one PDF
            // blob titled with DECISION_FINALPDF_TITLE, whose file starts with the PDF signature.
            Assert.Equal("Besluit definitief", Stage(app, diProposal));
            Assert.True(new DornenoItemDocument(diProposal.ItemKey, app).IsProcessed);
            DataRow drPdf = new DornenoItemDocument(diProposal.ItemKey, app).GetBlobItems("PDF").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(app.LoadString("DECISION_FINALPDF_TITLE"), Field(drPdf, "TEXT1"));
            Assert.StartsWith("%PDF", System.IO.File.ReadAllText(app.Blob.GetFilePath(Field(drPdf, "URL"))));
            // Handling the final outcome as the creator leaves no open activity.
            Handle(app, Open(app, diProposal, DecisionMakingLinkType.FinalOutcome).Single(), sCreator, null);
            Assert.Empty(Open(app, diProposal, null));
            Assert.Equal(App.CheckInOutStatus.Allowed, new DornenoItemDocument(diCaseDocument.ItemKey, app).MayCheckInOutItem());
        }

        [Fact]
        public void ColleaguesAreAskedForFeedbackByMailAndTheirOpenFeedbackIsClosedWithoutMail()
        {
            // A pickup folder unique to this test keeps the mail counts below to its own messages.
            string sMail = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Unique("mail-dm-"));
            App app = AppWith("MailPickupFolder", sMail);
            string sCreator = NewCurrentUser(app);
            DecisionActions(app);
            // Member(app, null) uses the two-argument overload, so both colleagues get no role
            // key.
            string sFirst = new DornenoUser(app, Member(app, null)).FullName, sSecond = new DornenoUser(app, Member(app, null)).FullName;
            DornenoItemDocument diProposal = Proposal(app, null, null, false);
            IDecisionMakingWFLinkInstance diConcept = app.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Concept);

            // The colleagues' full names go in one string, separated by ';'.
            Assert.True(((AppWorkFlow)app.WorkFlow).AssignFeedBackActivity(diConcept, sFirst + ";" + sSecond, "Please look", true));
            List<IDecisionMakingWFLinkInstance> lstFeedback = Open(app, diProposal, DecisionMakingLinkType.Feedback);
            // OrderBy(n => n == sSecond) sorts false before true, so sFirst comes first whatever
            // order the activities were made in.
            Assert.Equal(new[] { sFirst, sSecond }, lstFeedback.Select(f => Field(f, "TEXT3")).OrderBy(n => n == sSecond).ToArray());
            // Each feedback activity allows editing of the proposal through the configured field.
            Assert.All(lstFeedback, f => Assert.Equal("1", Field(f, app.Config.AllowEditProposalField)));
            Assert.Equal(2, Mails(sMail, "Please look").Count);
            // The second colleague's name is written into the proposal's memo.
            Assert.Contains(sSecond, new DornenoItemDocument(diProposal.ItemKey, app).Memo);
            // Only the first colleague handles their feedback; the second one's stays open for
            // HandleFeedbackActivities below.
            Handle(app, lstFeedback.Single(f => Field(f, "TEXT3") == sFirst), DornenoUser.GetUserFromFullName(sFirst, app).UserName, null);
            ((ODecisionMakingWFLinkInstance)diConcept).HandleFeedbackActivities();

            Assert.Empty(Open(app, diProposal, DecisionMakingLinkType.Feedback));
            // The creator gets exactly one mail in all, so closing the remaining feedback adds
            // none.
            Assert.Single(Mails(sMail, "To: " + new DornenoUser(app, sCreator).EmailAddress));
        }

        [Fact]
        public void ProposalPdfHoldsTheChaptersWithTheirImagesAndTheBackgroundProcessLinksIt()
        {
            // Port 0 lets the system pick a free port. The listeners are stopped again so the
            // HttpListeners below can take those ports.
            System.Net.Sockets.TcpListener tlPort = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0), tlOtherPort = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            tlPort.Start();
            tlOtherPort.Start();
            string sSite = "http://127.0.0.1:" + ((System.Net.IPEndPoint)tlPort.LocalEndpoint).Port + "/dorneno/";
            string sOtherSite = "http://127.0.0.1:" + ((System.Net.IPEndPoint)tlOtherPort.LocalEndpoint).Port + "/dorneno/";
            tlPort.Stop();
            tlOtherPort.Stop();
            // AspxSite points at the first port. DMKeepIntermediateFiles keeps the HTML next to
            // the PDF, where the test reads it.
            App app = AppWith("AspxSite", sSite, "DMKeepIntermediateFiles", "true");
            NewCurrentUser(app);
            DornenoItemTable diChapterSet = ChapterSet(app, "Inleiding");
            // The chapter text holds a relative img.ashx image and one at the other site's
            // absolute address, with more text after each.
            DefaultText(app, diChapterSet, "Inleiding", "<p>Het college besluit</p><img src=\"img.ashx?I=LOGO\" /><img src=\"" + sOtherSite + "img.ashx?I=LOGO\"><p>De kosten</p><br />");
            DornenoItemDocument diProposal = Proposal(app, diChapterSet.ItemKey, null, false);
            // The chapter items must exist before the PDF is made from them.
            new DecisionMakingWFLink(app).CreateDecisionChapterItems(diProposal);
            List<string> lstTokens = new List<string>(), lstOtherTokens = new List<string>();
            string sPdf;
            // Both listeners must be listening before CreateProposalPdf runs. Disposing them
            // afterwards makes GetContext fail, which ends the ServeImages loops.
            using (System.Net.HttpListener hlImages = new System.Net.HttpListener(), hlOtherImages = new System.Net.HttpListener())
            {
                hlImages.Prefixes.Add(sSite);
                hlImages.Start();
                hlOtherImages.Prefixes.Add(sOtherSite);
                hlOtherImages.Start();
                // The serving tasks are not awaited; they end when their listener closes.
                System.Threading.Tasks.Task.Run(() => ServeImages(app, hlImages, lstTokens));
                System.Threading.Tasks.Task.Run(() => ServeImages(app, hlOtherImages, lstOtherTokens));
                sPdf = ((AppWorkFlow)app.WorkFlow).CreateProposalPdf(diProposal.ItemKey);
            }

            Assert.StartsWith("%PDF", System.IO.File.ReadAllText(sPdf));
            // The kept HTML is written in UTF-16 and named after the proposal key.
            string sHtml = System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sPdf), diProposal.ItemKey + ".html"), System.Text.Encoding.Unicode);
            Assert.Contains("Inleiding", sHtml);
            Assert.Contains("Het college besluit", sHtml);
            // The relative image is rewritten to the configured site with the first token asked
            // for inserted as T.
            Assert.Contains(sSite + "img.ashx?T=" + lstTokens.First() + "&I=LOGO", sHtml);
            // An image of another site is left out unasked; the text after it stays.
            Assert.Empty(lstOtherTokens);
            Assert.DoesNotContain(sOtherSite, sHtml);
            Assert.Contains("De kosten", sHtml);
            // After the PDF is made, the token asked for is gone from BLOBTOKEN.
            Assert.Equal(0, app.DataConn.SqlFirstNum("SELECT COUNT(*) FROM BLOBTOKEN WHERE TOKEN=@token", DornenoApp.Db.Index.A1_IX, "@token", lstTokens.First()));
            // The background process gets the proposal key as the DMDKEY parameter. The wait
            // confirms it finished before the link is checked.
            DornenoGlobal.StartBackgroundProcess("CREATEANDLINKPDF", "<PARAMETERS><PARAMETER KEY='DMDKEY' VALUE='" + diProposal.ItemKey + "'/></PARAMETERS>", app, null, diProposal.ItemKey, "test");
            Assert.True(DornenoGlobal.WaitForBackgroundProcesses(TimeSpan.FromSeconds(120)));
            DataRow drPdf = diProposal.GetBlobItems("PDF").Tables[0].Rows.Cast<DataRow>().Single();
            // The process links one PDF blob with ITEMTYPE_KEY2 PROPOSALPDF.
            Assert.Equal("PROPOSALPDF", Field(drPdf, "ITEMTYPE_KEY2"));
            Assert.StartsWith("%PDF", System.IO.File.ReadAllText(app.Blob.GetFilePath(Field(drPdf, "URL"))));
        }

        [Fact]
        public void NumberedChapterPlaceholdersHoldTheirChapterOnceWithOrWithoutThePlaceOfTheOtherChapters()
        {
            // DotRoot points at a folder unique to this test, so the template that
            // ProposalTemplate writes is seen only here.
            App app = AppWith("DotRoot", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Unique("templates-dm-")), "DMKeepIntermediateFiles", "true");
            NewCurrentUser(app);
            DornenoItemTable diChapterSet = ChapterSet(app, "Inleiding", "Besluit");
            DefaultText(app, diChapterSet, "Inleiding", "<p>Het college besluit</p>");
            DornenoItemDocument diProposal = Proposal(app, diChapterSet.ItemKey, null, false);
            new DecisionMakingWFLink(app).CreateDecisionChapterItems(diProposal);

            // %CHAPTER1% places the first chapter and %CHAPTERS% the rest, so the default text
            // appears once and "Besluit" follows the rule.
            ProposalTemplate(app, diProposal, "<html><body>%CHAPTER1%<hr/>%CHAPTERS%</body></html>");
            string sPdf = ((AppWorkFlow)app.WorkFlow).CreateProposalPdf(diProposal.ItemKey);
            string sHtml = System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sPdf), diProposal.ItemKey + ".html"), System.Text.Encoding.Unicode);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(sHtml, "Het college besluit"));
            Assert.Contains(">Besluit<", sHtml.Substring(sHtml.IndexOf("<hr/>")));

            // Overwriting the template with numbered placeholders only, and no %CHAPTERS%, must
            // still give a PDF.
            ProposalTemplate(app, diProposal, "<html><body>%CHAPTER1%%CHAPTER2%</body></html>");
            sPdf = ((AppWorkFlow)app.WorkFlow).CreateProposalPdf(diProposal.ItemKey);
            Assert.StartsWith("%PDF", System.IO.File.ReadAllText(sPdf));
        }

        [Fact]
        public void NotesEditRightsAndAttachmentLocksFollowTheSteps()
        {
            App app = AppWith("EnableFileLocking", "true");
            NewCurrentUser(app);
            DecisionActions(app);
            string sApprover = Member(app, Unique("Approvers "), out string sApproversKey), sBoardMember = Member(app, Unique("Board "), out string sBoardKey);
            DornenoItemDocument diProposal = Proposal(app, null, sBoardKey, false);
            // The attachment is a blob under the proposal, linked as DECISIONATTACHMENT.
            DornenoItemBlob diAttachment = new DornenoItemBlob { Application = app };
            diAttachment.NewItem(diProposal.ItemKey, "BLOB");
            diProposal.LinkItemByKey(diAttachment.ItemKey, "DECISIONATTACHMENT", false, "BLOB");
            diProposal.UpdateCheckInOutStatus(true);
            IDecisionMakingWFLinkInstance diConcept = app.WorkFlow.LinkDecisionMakingWorkflowAction(diProposal, DecisionMakingLinkType.Concept);

            ((ODecisionMakingWFLinkInstance)diConcept).InitiateApprovalRouteAndHandleConcept(ApprovalRoute(app, sApproversKey));
            // Starting the route locks the attachment with LockedBy "~DMD", while the proposal
            // itself may still be checked in or out.
            Assert.Equal("~DMD", new DornenoItemBlob { Application = app, ItemKey = diAttachment.ItemKey }.LockedBy);
            Assert.Equal(App.CheckInOutStatus.Allowed, new DornenoItemDocument(diProposal.ItemKey, app).MayCheckInOutItem());
            ODecisionMakingWFLinkInstance diApproval = (ODecisionMakingWFLinkInstance)Open(app, diProposal, DecisionMakingLinkType.ApproveReject).Single();
            // The creator, still the current user, may not edit the approval; the approver may,
            // and the role key comes back in sRole.
            Assert.False(diApproval.AllowedToEdit(out string sRole, "Accorderen"));
            app.User = new DornenoUser(app, sApprover);
            Assert.True(diApproval.AllowedToEdit(out sRole, "Accorderen"));
            Assert.Equal(sApproversKey, sRole);
            // Outcome "1" and a memo are committed, then HandleActivity returns an empty string.
            diApproval.ItemDataRow["TEXT5"] = "1";
            diApproval.Memo = "Well written";
            diApproval.Commit();
            Assert.Equal(string.Empty, new EditFormServiceClient(app).HandleActivity(diApproval.ItemKey));
            Vote(app, diProposal, sBoardMember, "2", "Discuss the costs");

            // The notes list the approval first, with its memo and the quoted DECISION_APPROVE
            // text, then the vote's notes.
            List<Note> lstNotes = ((ODecisionMakingWFLinkInstance)diConcept).LoadDecisionMakingActivityNotes();
            Assert.Equal(2, lstNotes.Count);
            Assert.Contains("Well written", lstNotes[0].Text);
            Assert.Contains("\"" + app.LoadString("DECISION_APPROVE") + "\"", lstNotes[0].Text);
            Assert.Contains("Discuss the costs", lstNotes[1].Text);
            // Unlocking clears LockedBy to an empty string.
            diApproval.LockUnLockAttachments(false);
            Assert.Equal(string.Empty, new DornenoItemBlob { Application = app, ItemKey = diAttachment.ItemKey }.LockedBy);
        }

        /// <summary>A new user who becomes the current user of the application; returns the login name.</summary>
        private static string NewCurrentUser(App app, string sRoleKey = null)
        {
            string sUserName = Unique("u");
            WorkflowBuilder.User(app, sUserName, Unique("Smit"), sRoleKey);
            // Later steps act as this user until another helper sets app.User.
            app.User = new DornenoUser(app, sUserName);
            return sUserName;
        }

        /// <summary>The board member votes (on the vote of theirs) as the board form does.</summary>
        private static void Vote(App app, IDornenoItem diProposal, string sUserName, string sOutcome, string sNotes)
        {
            // The current user is switched first, because the vote is picked by TEXT3 equal to
            // that user's full name. Single throws when there is not exactly one.
            app.User = new DornenoUser(app, sUserName);
            IDecisionMakingWFLinkInstance diVote = Open(app, diProposal, DecisionMakingLinkType.None).Single(v => Field(v, "TEXT3") == app.User.FullName);
            new DecisionMakingWFLink(app).HandleCurrentBoardActivity(diVote, sOutcome, sNotes);
        }

        /// <summary>Puts the proposal in a new case (FOLDER) of its own with another document; returns that document.</summary>
        private static DornenoItemDocument InCase(App app, DornenoItemDocument diProposal)
        {
            DornenoItemFolder diCase = WorkflowBuilder.Folder(app, Unique("Case "), null);
            DornenoItemDocument diDocument = WorkflowBuilder.Document(app, Unique("Letter "));
            // Both documents are linked to the case as FOLDERDOCUMENT.
            diCase.LinkItemByKey(diProposal.ItemKey, "FOLDERDOCUMENT", false, "DOCUMENT");
            diCase.LinkItemByKey(diDocument.ItemKey, "FOLDERDOCUMENT", false, "DOCUMENT");
            return diDocument;
        }

        /// <summary>A new user in a new role (by name); returns the login name.</summary>
        private static string Member(App app, string sRoleName, out string sRoleKey)
        {
            sRoleKey = WorkflowBuilder.Role(app, sRoleName);
            return Member(app, sRoleKey);
        }

        /// <summary>
        /// Serves img.ashx of the web application: a small image for a token of the application that has not ended, else
        /// 404; notes each token asked.
        /// </summary>
        private static void ServeImages(App app, System.Net.HttpListener hlImages, List<string> lstTokens)
        {
            // These bytes are the response body for a valid token.
            byte[] abImage = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
            // The loop runs until the listener stops; GetContext then throws, and the catch
            // returns.
            while (hlImages.IsListening)
            {
                System.Net.HttpListenerContext context;
                try
                {
                    context = hlImages.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // A request without T gives an empty token, which matches no BLOBTOKEN row and so
                // gets 404.
                string sToken = context.Request.QueryString["T"] ?? string.Empty;
                // The test thread reads the list once the listeners close, so additions are
                // locked.
                lock (lstTokens)
                {
                    lstTokens.Add(sToken);
                }
                // A token counts only if its row exists and EXPIRES is later than now.
                bool bValid = app.DataConn.SqlFirstNum("SELECT COUNT(*) FROM BLOBTOKEN WHERE TOKEN=@token AND EXPIRES>@now", DornenoApp.Db.Index.A1_IX, "@token", sToken, "@now", DateTime.Now) > 0;
                context.Response.StatusCode = bValid ? 200 : 404;
                context.Response.ContentType = "image/png";
                if (bValid)
                {
                    context.Response.OutputStream.Write(abImage, 0, abImage.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// The proposal template that the decisions folder under DotRoot holds for every book; the book of the proposal
        /// gets a customer (a book over a case type) and no template of its own.
        /// </summary>
        private static void ProposalTemplate(App app, DornenoItemDocument diProposal, string sHtml)
        {
            // The book is the proposal's parent item.
            DornenoItemGeneral diBook = new DornenoItemGeneral(diProposal.ParentItem, app);
            // The customer is added only when none is linked yet, so a second call for the same
            // book adds nothing.
            if (diBook.GetRelItemKeys("CONTAINER", "FOLDEXCLDOCBOOK", false).Length == 0)
            {
                DornenoItemGeneral diCustomer = new DornenoItemGeneral(null, app);
                diCustomer.NewItem("BOOKS", "CONTAINER");
                // TEXT4 holds the key of a new case type.
                diCustomer.ItemDataRow["TEXT4"] = WorkflowBuilder.CaseType(app, Unique("Proposals "), out _);
                diCustomer.Commit();
                diCustomer.LinkItemByKey(diBook.ItemKey, "FOLDEXCLDOCBOOK", false, "CONTAINER");
            }
            // The template path is DotRoot/decisions/proposal/proposaltemplate.html; a second call
            // overwrites it.
            string sFolder = System.IO.Path.Combine(app.Config.DotRoot, "decisions", "proposal");
            System.IO.Directory.CreateDirectory(sFolder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(sFolder, "proposaltemplate.html"), sHtml);
        }

        /// <summary>A new user in the role; returns the login name.</summary>
        private static string Member(App app, string sRoleKey)
        {
            string sUserName = Unique("u");
            WorkflowBuilder.User(app, sUserName, Unique("Jansen"), sRoleKey);
            return sUserName;
        }

        /// <summary>An approval route of the roles in that order; returns its key.</summary>
        private static string ApprovalRoute(App app, params string[] asRoleKeys)
        {
            DornenoItemGeneral diRoute = new DornenoItemGeneral(null, app);
            diRoute.NewItem("APPROVALROUTES", "APPROVALROUTE");
            diRoute.ItemDataRow["TEXT1"] = Unique("Route ");
            // BOL1 is set to 1 on every route made here.
            diRoute.ItemDataRow["BOL1"] = 1;
            diRoute.Commit();
            // Roles are linked in the order given, which is the order in which they approve.
            foreach (string sRoleKey in asRoleKeys)
            {
                diRoute.LinkItemByKey(sRoleKey, "APPROVALROUTEDETAILS", false, "USRROLE");
            }
            return diRoute.ItemKey;
        }

        /// <summary>The user handles the activity (with the outcome in TEXT5 when given) as the edit form does.</summary>
        private static void Handle(App app, IDecisionMakingWFLinkInstance diActivity, string sUserName, string sOutcome)
        {
            app.User = new DornenoUser(app, sUserName);
            // The activity is loaded again by key, so it is handled from a fresh row rather than
            // the one the caller holds.
            IDecisionMakingWFLinkInstance diLoaded = (IDecisionMakingWFLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(diActivity.ItemKey, app, "WORKFLOWLINKINSTANCE");
            // With a null outcome TEXT5 is left as it is, as for steps that take no outcome.
            if (sOutcome != null)
            {
                diLoaded.ItemDataRow["TEXT5"] = sOutcome;
            }
            // UpdateItemDataRowForHandling runs before Commit so the handling is saved with the
            // row.
            diLoaded.UpdateItemDataRowForHandling();
            diLoaded.Commit();
        }

        /// <summary>The stage of the proposal (TEXT5).</summary>
        private static string Stage(App app, IDornenoItem diProposal)
        {
            return app.Item.QueryField("TEXT5", diProposal.ItemKey);
        }

        /// <summary>An application over the settings file beside the tests with more settings (key, value, ...); the file stays until the test ends, for the background processes.</summary>
        private App AppWith(params string[] asSettings)
        {
            // Each call writes its own uniquely named file beside the tests.
            string sSettings = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Unique("Dorneno.dm.") + ".config");
            // The text starts as a copy of the base application's settings file.
            string sText = System.IO.File.ReadAllText(m_App.Config.SettingsFile);
            // Settings come in key/value pairs, and a trailing key without a value is skipped. For
            // example ("A","x","B","y") adds two entries, and B's goes after A's because each
            // insert goes just before </appSettings>.
            for (int i = 0; i + 1 < asSettings.Length; i += 2)
            {
                sText = sText.Replace("</appSettings>", "<add key=\"" + asSettings[i] + "\" value=\"" + asSettings[i + 1] + "\" /></appSettings>");
            }
            System.IO.File.WriteAllText(sSettings, sText);
            m_lstSettingsFiles.Add(sSettings);
            // The App is built over the new file, so the added keys take effect only for it.
            return new App("TESTS", sSettings);
        }

        /// <summary>A table of chapter names (a chapter set).</summary>
        private static DornenoItemTable ChapterSet(App app, params string[] asChapters)
        {
            DornenoItemTable diTable = new DornenoItemTable(null, app);
            diTable.NewItem(null, Unique("Chapters "));
            foreach (string sChapter in asChapters)
            {
                // Each chapter name is passed as both arguments.
                diTable.AddTableValue(sChapter, sChapter, false);
            }
            return diTable;
        }

        /// <summary>The default text of a chapter of the chapter set, for all organisational units (a global memo).</summary>
        private static void DefaultText(App app, DornenoItemTable diChapterSet, string sChapter, string sHtml)
        {
            // The memo key joins the set key and chapter name. For set K and chapter Inleiding it
            // is "ZTCCHAPTERS||K|DEFAULTTEXTInleiding".
            app.DataConn.SqlExec("INSERT INTO GLOBALMEMO (MEMO_KEY, MEMO) VALUES (@key, @memo)", DornenoApp.Db.Index.A1_IX,
                "@key", "ZTCCHAPTERS||" + diChapterSet.ItemKey + "|DEFAULTTEXT" + sChapter, "@memo", sHtml);
        }

        /// <summary>
        /// The actions of the manual decision-making steps (TEXT1 the step, SUBJECT1 the title), done by hand (NUM3 1),
        /// so that an open step does not hold back the next one.
        /// </summary>
        private static void DecisionActions(App app)
        {
            // One action for each of the nine steps, each with a unique title.
            foreach (string sStep in new[] { "CONCEPT", "APPROVAL", "BOARDAPPROVAL", "BOARDAPPROVALMONITOR", "SECRETARYMEETING", "PROCESSMEETINGOUTCOME", "FINALOUTCOME", "DECISIONMONITOR", "FEEDBACK" })
            {
                DornenoItemGeneral diAction = new DornenoItemGeneral(null, app);
                diAction.NewItem("DOCUMENTACTION", "ACTION");
                diAction.ItemDataRow["TEXT1"] = "DECISIONMAKING_" + sStep;
                diAction.ItemDataRow["SUBJECT1"] = Unique(sStep.ToLowerInvariant() + " ");
                diAction.ItemDataRow["NUM3"] = 1;
                diAction.Commit();
            }
        }

        /// <summary>The title of the action of a manual decision-making step.</summary>
        private static string Title(App app, string sStep)
        {
            // The return value is ignored; only the action key found is used.
            app.Item.ActionTypeforManualDecisionExists(sStep, out string sActionKey);
            return app.Item.QueryField("SUBJECT1", sActionKey);
        }

        /// <summary>A proposal (DOCUMENT) in a new decision-making book with the chapter set and board role.</summary>
        private static DornenoItemDocument Proposal(App app, string sChapterSetKey, string sBoardRoleKey, bool bSkipApproval)
        {
            DornenoItemDocument diProposal = WorkflowBuilder.Document(app, Unique("Proposal "));
            DornenoItemGeneral diBook = new DornenoItemGeneral(diProposal.ParentItem, app);
            // BOL2 1 marks the book; BOL3 comes from bSkipApproval; TEXT3 and TEXT5 take the
            // chapter set and board role keys, null when not given.
            diBook.ItemDataRow["BOL2"] = 1;
            diBook.ItemDataRow["BOL3"] = bSkipApproval ? 1 : 0;
            diBook.ItemDataRow["TEXT3"] = sChapterSetKey;
            diBook.ItemDataRow["TEXT5"] = sBoardRoleKey;
            diBook.Commit();
            // The proposal is loaded again after the book is committed.
            return new DornenoItemDocument(diProposal.ItemKey, app);
        }

        private static string Field(IDornenoItem di, string sField)
        {
            return Field(di.ItemDataRow, sField);
        }

        private static string Field(DataRow dr, string sField)
        {
            // ConvertNullAndTrim turns a null field into a string and trims it, so checks can
            // compare plain text.
            return DornenoGlobal.ConvertNullAndTrim(dr[sField]);
        }

        /// <summary>The decision-making activities of the proposal, in the order they were made.</summary>
        private static List<IDecisionMakingWFLinkInstance> Activities(App app, IDornenoItem diProposal)
        {
            List<IDecisionMakingWFLinkInstance> lstActivities = new List<IDecisionMakingWFLinkInstance>();
            // The proposal's workflow instance is found first, and its visible link instances are
            // read from it.
            string sInstanceKey = app.WorkFlow.GetWorkflowFromItem(diProposal.ItemKey);
            IDornenoItemWFInstance diInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sInstanceKey, app, "WORKFLOWINSTANCE") as IDornenoItemWFInstance;
            DataSet ds = diInstance.GetVisibleWorkflowLinkInstances(false);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // Each row's key is loaded as a full decision-making activity.
                lstActivities.Add((IDecisionMakingWFLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), app, "WORKFLOWLINKINSTANCE"));
            }
            return lstActivities;
        }

        /// <summary>The open (active) activities of a step of the proposal; of every step when null.</summary>
        private static List<IDecisionMakingWFLinkInstance> Open(App app, IDornenoItem diProposal, DecisionMakingLinkType? eStep)
        {
            // An activity counts as open only when MARK is "Actief". A null step keeps all of
            // them, while DecisionMakingLinkType.None selects the board votes.
            return Activities(app, diProposal).Where(a => Field(a, "MARK") == "Actief" && (eStep == null || a.DecisionMakingLinkInstanceType == eStep)).ToList();
        }
    }
}
