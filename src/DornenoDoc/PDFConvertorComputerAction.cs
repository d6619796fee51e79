using System.Security;
using System.Security.Permissions;
using System.Xml.XPath;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;
using Dorneno;

namespace Dorneno.DornenoDoc
{
  /// <summary>
  /// Thin interface adapter that passes PDF conversion requests to DornenoGlobal with the current
  /// application.
  /// </summary>
  public class PDFConvertorComputerAction : IPDFConvertorComputerAction
  {
    /// <summary>
    /// Must be set through the constructor or DornenoApplication before a conversion, because it is
    /// passed through unchecked.
    /// </summary>
    private App m_App;

    public PDFConvertorComputerAction(App app)
    {
      m_App = app;
    }

    public PDFConvertorComputerAction()
    {
    }

      public App DornenoApplication
    {
      get
      {
        return m_App;
      }
      set
      {
        m_App = value;
      }
    }

    #region IPDFConvertorComputerAction Members

    public string ConvertToPDF(string sSourceKey, string sTargetFileDesc, string sUserName,bool bSignPDF)
    {
      // see documentation in DornenoGlobal.cs file for function info
      return DornenoGlobal.SendCallToConvertToPdf(DornenoApplication, sSourceKey, sTargetFileDesc, sUserName, bSignPDF);
    }
    #endregion

    #region IPDFConvertorComputerAction Members



    /// <summary>
    /// Uses the second SendCallToConvertToPdf overload. Its final argument is always false, and no
    /// signing option is given.
    /// </summary>
    public string ConvertToPDFInPlace(string sSourceKey, string sTargetFileDesc, string sUserName, bool bCreateCopy, bool bScanPdf)
    {
      // see documentation in DornenoGlobal.cs file for function info
      return DornenoGlobal.SendCallToConvertToPdf(DornenoApplication, sSourceKey, sTargetFileDesc, sUserName, bCreateCopy, bScanPdf, false);
    }

    #endregion


  } // class
} // namespace
