using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Evaluates the macros of items: math macros, date arithmetic in work days and the macro
    /// values a workflow copies from its main item.
    /// A math macro is an expression of numbers (1.5), texts ('a' or "a"), parentheses and the
    /// operators + - * / and &amp; (joins texts) over operands: a column of the item (NUM1, or
    /// [NUM1]), a variable set with <see cref="SetExtraVariable"/> (CA_PATH or %CA_PATH%), and a
    /// column of the workflow instance or link instance the macro refers to
    /// (WORKFLOWINSTANCE.TEXT1, WORKFLOWLINKINSTANCE.TEXT5). A date plus or minus a number moves
    /// it by days; a date minus a date gives days; + joins when an operand is a text that is no
    /// number.
    /// </summary>
    public class DornenoMacro
    {
        private App m_App;
        private readonly Dictionary<string, string> m_ExtraVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool m_bMathUseStringResult;

        /// <summary>
        /// A function macro such as DATE(PROCESSED) or CURRENTHANDLER(): evaluated where its event
        /// happens, not copied.
        /// </summary>
        private static readonly Regex s_rxFunctionMacro = new Regex(@"^\s*=?\s*[A-Za-z_]\w*\s*\(.*\)\s*$");

        /// <summary>
        /// Creates the macro processor of an application.
        /// </summary>
        public DornenoMacro(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Key of the workflow instance that macros refer to.
        /// </summary>
        public string RelWorkflowInstanceKey { get; set; }

        /// <summary>
        /// Key of the link instance that macros refer to.
        /// </summary>
        public string RelWorkflowLinkInstanceKey { get; set; }

        /// <summary>
        /// The last math macro gave a text (or a date), not a number.
        /// </summary>
        public bool MathUseStringResult
        {
            get { return m_bMathUseStringResult; }
        }

        /// <summary>
        /// Sets a variable that macros can use, for example "CA_PATH".
        /// </summary>
        public void SetExtraVariable(string sName, string sValue)
        {
            m_ExtraVariables[sName] = sValue ?? string.Empty;
        }

        /// <summary>
        /// Evaluates a math macro (without its leading '=') on an item.
        /// </summary>
        /// <returns>The result as text; dMacroResult gets the number (0 for a text).</returns>
        public string EvalItemMathMacro(string sMacro, IDornenoItem diItem, ref double dMacroResult)
        {
            MacroParser parser = new MacroParser(this, sMacro, diItem);
            object oResult = parser.Evaluate();
            m_bMathUseStringResult = !(oResult is double);
            if (oResult is double)
            {
                dMacroResult = (double)oResult;
                return DornenoGlobal.ConvertNumToStr(dMacroResult);
            }
            dMacroResult = 0;
            if (oResult is DateTime)
            {
                return ((DateTime)oResult).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return (string)oResult;
        }

        /// <summary>
        /// Adds a number of work days (Monday to Friday) to a date; a negative number goes back.
        /// The time of day stays.
        /// </summary>
        public DateTime AddWorkdaysMath(DateTime dtDate, int iDays)
        {
            int iStep = Math.Sign(iDays);
            int iLeft = Math.Abs(iDays);
            while (iLeft > 0)
            {
                dtDate = dtDate.AddDays(iStep);
                if (dtDate.DayOfWeek != DayOfWeek.Saturday && dtDate.DayOfWeek != DayOfWeek.Sunday)
                {
                    iLeft--;
                }
            }
            return dtDate;
        }

        /// <summary>
        /// Copies the macro values of the main item to a new activity: each field of the
        /// activity's form whose default is a math macro gets the macro's value on diMainItem.
        /// bFromHandler: diMainItem is the activity's new handler (a user item), as the activity's
        /// Commit passes it before it stores the row; the activity is not stored here.
        /// </summary>
        public void CopyMacroValues(IDornenoItem diMainItem, IDornenoItemWFLinkInstance wfLinkInstance, bool bFromHandler = false)
        {
            if (diMainItem == null || wfLinkInstance == null || wfLinkInstance.ItemDataRow == null || wfLinkInstance.FormFields == null)
            {
                return;
            }
            RelWorkflowLinkInstanceKey = wfLinkInstance.ItemKey;
            foreach (DornenoField field in wfLinkInstance.FormFields)
            {
                if (!field.DefaultIsMacro || string.IsNullOrWhiteSpace(field.DefaultValue) || s_rxFunctionMacro.IsMatch(field.DefaultValue)
                    || !wfLinkInstance.ItemDataRow.Table.Columns.Contains(field.Field))
                {
                    continue;
                }
                try
                {
                    double dResult = 0;
                    string sResult = EvalItemMathMacro(field.DefaultValue.Trim().TrimStart('='), diMainItem, ref dResult);
                    DornenoGlobal.TextValueToDataColumn(field.Field, sResult, wfLinkInstance.ItemDataRow);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Copies the macro values of the main item to a new manual activity.
        /// </summary>
        public void CopyMacroValues(IDornenoItem diMainItem, DornenoItemActionLinkInstance wfLinkInstance)
        {
            CopyMacroValues(diMainItem, (IDornenoItemWFLinkInstance)wfLinkInstance, false);
        }

        /// <summary>
        /// The value of an operand: a variable, a column of the item, or a column of the workflow
        /// instance or link instance the macro refers to. A number column gives a number, a date
        /// column a date, anything else a text.
        /// </summary>
        private object GetOperandValue(string sName, IDornenoItem diItem)
        {
            string sValue;
            if (m_ExtraVariables.TryGetValue(sName, out sValue))
            {
                return sValue;
            }
            int iDot = sName.IndexOf('.');
            if (iDot > 0)
            {
                string sObject = sName.Substring(0, iDot).ToUpperInvariant();
                string sKey = sObject == DornenoItemType.WORKFLOWINSTANCE ? RelWorkflowInstanceKey : sObject == DornenoItemType.WORKFLOWLINKINSTANCE ? RelWorkflowLinkInstanceKey : null;
                if (string.IsNullOrEmpty(sKey))
                {
                    throw new FormatException("The macro refers to an unknown object: " + sName);
                }
                return m_App.Item.QueryField(sName.Substring(iDot + 1), sKey);
            }
            DataRow drItem = diItem == null ? null : diItem.ItemDataRow;
            if (drItem == null || !drItem.Table.Columns.Contains(sName))
            {
                throw new FormatException("The macro names an unknown field: " + sName);
            }
            object oValue = drItem[sName];
            Type tColumn = drItem.Table.Columns[sName].DataType;
            if (tColumn == typeof(DateTime))
            {
                return oValue == DBNull.Value ? (object)string.Empty : (DateTime)oValue;
            }
            if (tColumn != typeof(string) && tColumn != typeof(object) && tColumn != typeof(bool))
            {
                return DornenoGlobal.ConvertNullToDouble(oValue);
            }
            return DornenoGlobal.ConvertNullAndTrim(oValue);
        }

        /// <summary>
        /// A recursive descent parser that evaluates one math macro.
        /// </summary>
        private class MacroParser
        {
            private readonly DornenoMacro m_Macro;
            private readonly string m_sText;
            private readonly IDornenoItem m_diItem;
            private int m_iPos;

            public MacroParser(DornenoMacro macro, string sText, IDornenoItem diItem)
            {
                m_Macro = macro;
                m_sText = sText ?? string.Empty;
                m_diItem = diItem;
            }

            /// <summary>The value of the whole text: a double, a string or a DateTime.</summary>
            public object Evaluate()
            {
                object oValue = ParseExpression();
                SkipSpaces();
                if (m_iPos < m_sText.Length)
                {
                    throw new FormatException("Unexpected '" + m_sText[m_iPos] + "' in macro: " + m_sText);
                }
                return oValue;
            }

            private object ParseExpression()
            {
                object oValue = ParseTerm();
                while (true)
                {
                    SkipSpaces();
                    if (m_iPos >= m_sText.Length || "+-&".IndexOf(m_sText[m_iPos]) < 0)
                    {
                        return oValue;
                    }
                    char cOperator = m_sText[m_iPos++];
                    object oRight = ParseTerm();
                    oValue = Apply(cOperator, oValue, oRight);
                }
            }

            private object ParseTerm()
            {
                object oValue = ParseFactor();
                while (true)
                {
                    SkipSpaces();
                    if (m_iPos >= m_sText.Length || "*/".IndexOf(m_sText[m_iPos]) < 0)
                    {
                        return oValue;
                    }
                    char cOperator = m_sText[m_iPos++];
                    double dRight = ToNumber(ParseFactor());
                    oValue = cOperator == '*' ? ToNumber(oValue) * dRight : ToNumber(oValue) / dRight;
                }
            }

            private object ParseFactor()
            {
                SkipSpaces();
                if (m_iPos >= m_sText.Length)
                {
                    throw new FormatException("Incomplete macro: " + m_sText);
                }
                char c = m_sText[m_iPos];
                if (c == '-' || c == '+')
                {
                    m_iPos++;
                    double dValue = ToNumber(ParseFactor());
                    return c == '-' ? -dValue : dValue;
                }
                if (c == '(')
                {
                    m_iPos++;
                    object oValue = ParseExpression();
                    Expect(')');
                    return oValue;
                }
                if (c == '\'' || c == '"')
                {
                    int iEnd = m_sText.IndexOf(c, m_iPos + 1);
                    if (iEnd < 0)
                    {
                        throw new FormatException("Unclosed text in macro: " + m_sText);
                    }
                    string sText = m_sText.Substring(m_iPos + 1, iEnd - m_iPos - 1);
                    m_iPos = iEnd + 1;
                    return sText;
                }
                if (char.IsDigit(c) || c == '.')
                {
                    int iStart = m_iPos;
                    while (m_iPos < m_sText.Length && (char.IsDigit(m_sText[m_iPos]) || m_sText[m_iPos] == '.'))
                    {
                        m_iPos++;
                    }
                    return double.Parse(m_sText.Substring(iStart, m_iPos - iStart), NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                if (c == '[' || c == '%')
                {
                    char cClose = c == '[' ? ']' : '%';
                    int iEnd = m_sText.IndexOf(cClose, m_iPos + 1);
                    if (iEnd < 0)
                    {
                        throw new FormatException("Unclosed name in macro: " + m_sText);
                    }
                    string sName = m_sText.Substring(m_iPos + 1, iEnd - m_iPos - 1).Trim();
                    m_iPos = iEnd + 1;
                    return m_Macro.GetOperandValue(sName, m_diItem);
                }
                if (char.IsLetter(c) || c == '_')
                {
                    int iStart = m_iPos;
                    while (m_iPos < m_sText.Length && (char.IsLetterOrDigit(m_sText[m_iPos]) || m_sText[m_iPos] == '_' || m_sText[m_iPos] == '.'))
                    {
                        m_iPos++;
                    }
                    string sName = m_sText.Substring(iStart, m_iPos - iStart);
                    SkipSpaces();
                    if (m_iPos < m_sText.Length && m_sText[m_iPos] == '(')
                    {
                        throw new FormatException("Unknown function in macro: " + sName);
                    }
                    return m_Macro.GetOperandValue(sName, m_diItem);
                }
                throw new FormatException("Unexpected '" + c + "' in macro: " + m_sText);
            }

            /// <summary>+, - and &amp; on two values.</summary>
            private static object Apply(char cOperator, object oLeft, object oRight)
            {
                if (cOperator == '&')
                {
                    return ToText(oLeft) + ToText(oRight);
                }
                if (oLeft is DateTime && (oRight is DateTime) && cOperator == '-')
                {
                    return ((DateTime)oLeft - (DateTime)oRight).TotalDays;
                }
                if (oLeft is DateTime && IsNumber(oRight))
                {
                    return ((DateTime)oLeft).AddDays(cOperator == '+' ? ToNumber(oRight) : -ToNumber(oRight));
                }
                if (cOperator == '+' && (!IsNumber(oLeft) || !IsNumber(oRight)))
                {
                    return ToText(oLeft) + ToText(oRight);
                }
                return cOperator == '+' ? ToNumber(oLeft) + ToNumber(oRight) : ToNumber(oLeft) - ToNumber(oRight);
            }

            /// <summary>True for a number and for a text that is a number or empty.</summary>
            private static bool IsNumber(object oValue)
            {
                if (oValue is double)
                {
                    return true;
                }
                string sValue = oValue as string;
                return sValue != null && (sValue.Trim().Length == 0 || DornenoGlobal.IsNumeric(sValue));
            }

            private static double ToNumber(object oValue)
            {
                return oValue is DateTime ? ((DateTime)oValue).ToOADate() : DornenoGlobal.ConvertNullToDouble(oValue);
            }

            private static string ToText(object oValue)
            {
                if (oValue is double)
                {
                    return DornenoGlobal.ConvertNumToStr((double)oValue);
                }
                if (oValue is DateTime)
                {
                    return ((DateTime)oValue).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                return (string)oValue;
            }

            private void Expect(char c)
            {
                SkipSpaces();
                if (m_iPos >= m_sText.Length || m_sText[m_iPos] != c)
                {
                    throw new FormatException("Expected '" + c + "' in macro: " + m_sText);
                }
                m_iPos++;
            }

            private void SkipSpaces()
            {
                while (m_iPos < m_sText.Length && char.IsWhiteSpace(m_sText[m_iPos]))
                {
                    m_iPos++;
                }
            }
        }
    }
}
