/*
 * Integration tests that write rows straight into the shared database and then check that the
 * application's services read them back: localized strings for the current user, role lookups and
 * action books, and per-parent sequence numbers. NewItem inserts one ITEM row with a fresh key.
 * Every test makes its names with Unique, so rows left behind by earlier runs never match. Each
 * test sets m_App.User before asking for user-dependent results.
 */
using System;
using System.Collections.Generic;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Xunit;
using static Dorneno.Tests.TestApp;

namespace Dorneno.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own App,
        /// and a User set in one test does not reach another.
        /// </summary>
        private readonly App m_App = TestApp.Create();

        /// <summary>Inserts an ITEM row; sColumns/sValues name the other columns and their values.</summary>
        private string NewItem(string sItemType, string sParentKey, string sColumns = null, params object[] aoValues)
        {
            // sColumns and aoValues must line up one to one. With "TEXT7, TEXT1" and values
            // ("nl…", "NL"), the loop binds @v0 and @v1 and the statement becomes INSERT INTO ITEM
            // (ITEM_KEY, ITEMTYPE_KEY, IT_PARENT_KEY, TEXT7, TEXT1) VALUES (@key, @type, @parent,
            // @v0, @v1). Values are only ever bound as parameters, never put into the SQL text.
            string sKey = DornenoGlobal.DornenoGetUID();
            string sValues = string.Empty;
            // SqlExec takes parameters as one flat list of name, value, name, value.
            List<object> lstParameters = new List<object> { "@key", sKey, "@type", sItemType, "@parent", sParentKey };
            for (int i = 0; i < aoValues.Length; i++)
            {
                sValues += ", @v" + i;
                lstParameters.Add("@v" + i);
                lstParameters.Add(aoValues[i]);
            }
            m_App.DataConn.SqlExec("INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY, IT_PARENT_KEY" + (sColumns == null ? string.Empty : ", " + sColumns) + ") VALUES ("
                + "@key, @type, @parent" + sValues + ")", DornenoApp.Db.Index.A1_IX, lstParameters.ToArray());
            return sKey;
        }

        [Fact]
        public void StringsComeInBothLanguagesAndInTheCurrentUsersLanguage()
        {
            string sUserName = Unique("nl");
            NewItem("USRINFO", "USERMENU", "TEXT7, TEXT1", sUserName, "NL");

            Assert.Equal("Reject", m_App.LoadString("REJECT_TITLE", "EN"));
            Assert.Equal("Afwijzen", m_App.LoadString("REJECT_TITLE", "NL"));
            // LoadString without a language follows the current user, whose row above holds NL in
            // TEXT1.
            m_App.User = new DornenoUser(m_App, sUserName);
            Assert.Equal("Afwijzen", m_App.LoadString("REJECT_TITLE"));
        }

        [Fact]
        public void RoleMemberIsFoundThroughTheUserRoleServices()
        {
            string sUserName = Unique("u");
            string sSurname = Unique("Jansen");
            string sRoleName = Unique("Team ");
            string sUserKey = NewItem("USRINFO", "USERMENU", "TEXT7, FIRSTNAME, PREFIX, SURNAME", sUserName, "Anna", "de", sSurname);
            // A second user outside the role, so the lookup by the name Stranger must find no
            // member.
            NewItem("USRINFO", "USERMENU", "TEXT7, SURNAME", Unique("x"), Unique("Stranger"));
            string sRoleKey = NewItem("USRROLE", "ROLES", "SUBJECT1", sRoleName);
            m_App.DataConn.SqlExec("INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, PARENT_TYPE, CHILD_KEY, CHILD_TYPE, RELTYPE_KEY) VALUES ("
                + "@key, @parent, 'USRROLE', @child, 'USRINFO', 'USRROLEMEMBER')", DornenoApp.Db.Index.A1_IX,
                "@key", DornenoGlobal.DornenoGetUID(), "@parent", sRoleKey, "@child", sUserKey);
            m_App.User = new DornenoUser(m_App, sUserName);

            Assert.Equal(sRoleKey, DornenoUserRole.GetUserRoleKeyFromName(sRoleName, m_App, false));
            // The name matched here is first name, prefix and surname joined by single spaces.
            Assert.Equal(sUserKey, m_App.UserRole.GetUserItemKeyLinkedWithRole("Anna de " + sSurname, sRoleKey));
            Assert.Null(m_App.UserRole.GetUserItemKeyLinkedWithRole("Stranger", sRoleKey));
            Assert.Equal(sUserKey, m_App.UserRole.GetUserKeysFromUserRole(sRoleKey));
            Assert.Equal(sUserKey, m_App.User.ItemKeyFromFullName(m_App.User.FullName));
            // The action book of the role names the role by its key18, and the user is its member.
            string sRoleBook = "AB_ACTIVE_" + m_App.UserRole.ToUserRoleKey18(sRoleName);
            // Substring(10) strips the ten characters of "AB_ACTIVE_" and leaves the key18 of the
            // role.
            Assert.Equal(sRoleName, m_App.UserRole.FromUserRoleKey18(sRoleBook.Substring(10)));
            Assert.True(m_App.User.LinkedWithUserRole(sRoleBook));
            Assert.Equal(sUserName, ((AppWorkFlow)m_App.WorkFlow).GetActionBookUserName("AB_ACTIVE_" + DornenoUser.ToUserKey18(sUserName)));
        }

        [Fact]
        public void SetNextSequenceGivesIncreasingSequencesPerParent()
        {
            string sParent = Unique("P");
            string sOtherParent = Unique("P");
            // An existing child with IT_SEQUENCE 4 makes the next sequence 5 under this parent.
            // The other parent has no children, so it starts at 1.
            NewItem("WORKFLOWLINKINSTANCE", sParent, "IT_SEQUENCE", 4);

            Assert.Equal(5, m_App.Lock.SetNextSequence(sParent, "WORKFLOWLINKINSTANCE", 0));
            Assert.Equal(6, m_App.Lock.SetNextSequence(sParent, "WORKFLOWLINKINSTANCE", 0));
            Assert.Equal(1, m_App.Lock.SetNextSequence(sOtherParent, "WORKFLOWLINKINSTANCE", 0));
            // The last sequence given comes again once its child is removed.
            m_App.Lock.DecrementLockValue(sParent, "WORKFLOWLINKINSTANCE", string.Empty, 6);
            Assert.Equal(6, m_App.Lock.SetNextSequence(sParent, "WORKFLOWLINKINSTANCE", 0));
        }
    }
}
