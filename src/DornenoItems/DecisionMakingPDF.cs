using System;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Item;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.DornenoItem;


namespace Dorneno.DornenoItems
{
    /// <summary>
    /// Builds the decision PDF from HTML templates and stores it as a PROPOSALPDF blob under the
    /// main item. FinalPdf selects the template set passed to GetDecisionMakingPdfTemplatePath and
    /// the blob title.
    /// </summary>
    public class DecisionMakingPDF
    {
        #region private vars and properties
        // App (Dorneno object)
        private readonly App m_App;

        /// <summary>Indicates this pdf will be created as final pdf</summary>
        internal bool FinalPdf { get; set; }
        #endregion

        #region construction and initialization
        public DecisionMakingPDF(App oApp)
        {
            m_App = oApp;
        }
        #endregion

        /// <summary>
        /// Regenerates over the first PROPOSALPDF blob in ITEMTYPE_KEY2 order if there is one,
        /// otherwise creates a new blob. A main item that is not a document makes the cast throw,
        /// which is traced here.
        /// </summary>
        public void CreateandLinkPdf(IDornenoItem diMainItem)
        {
            try
            {
                if (diMainItem != null)
                {
                    string blobKey = string.Empty;

                    using (DataSet dsBlobItems = ((IDornenoItemDocument)diMainItem).GetBlobItems("PDF"))
                    {
                        // With no PDF blobs, blobKey stays empty and LinkDecisionPdf creates a new
                        // blob.
                        if (dsBlobItems != null && dsBlobItems.Tables.Count > 0 && dsBlobItems.Tables[0].Rows.Count > 0)
                        {
                            dsBlobItems.Tables[0].DefaultView.Sort = "ITEMTYPE_KEY2";
                            dsBlobItems.Tables[0].DefaultView.RowFilter = "ITEMTYPE_KEY2 = 'PROPOSALPDF'";
                            if (dsBlobItems.Tables[0].DefaultView.Count > 0)
                            {
                                blobKey = DornenoGlobal.ConvertNullAndTrim(dsBlobItems.Tables[0].DefaultView[0]["ITEM_KEY"]);
                            }
                        }
                    }

                    LinkDecisionPdf(diMainItem, blobKey);
                }

                return;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                return;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Looks up the confidentiality row by the main item TITLE in column 1 of the configured
        /// table. When the mapping key, the table or the match is missing, confTableRow stays null
        /// and CreateorUpdateFileConfidentiality is still called with null.
        /// </summary>
        private void SetFileConfidentiality(IDornenoItem diMainItem, IDornenoItemBlob dib)
        {
            // Defaults uit de configuratietabel halen
            string confGUID = m_App.Item.GetMappingKeyForZTCRootAttributes("CONFIDENTIALITYTABLE");

            // als de key niet gevonden wordt, verder geen actie vanwege de error
            string oldConfidentialityKey = string.Empty;
            IDornenoItem confTableRow = null;
            if (!string.IsNullOrEmpty(confGUID))
            {
                IDornenoItemTable confTable = DornenoItem.DornenoItem.GetIDornenoItemFromKey(confGUID, m_App, DornenoObjectType.Table) as IDornenoItemTable;
                if (confTable != null)
                {
                    oldConfidentialityKey = confTable.FindTableValueKey(string.Empty, 1, DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow["TITLE"]));

                    if (oldConfidentialityKey.Length > 0)
                    {
                        confTableRow = DornenoItem.DornenoItem.GetIDornenoItemFromKey(oldConfidentialityKey, m_App, DornenoObjectType.TableCon);
                    }
                }
            }
            // Throws for a non-document item; LinkDecisionPdf catches and traces it.
            IDornenoItemDocument dGeneratedDoc = (IDornenoItemDocument)diMainItem;
            m_App.Item.CreateorUpdateFileConfidentiality(dib, dGeneratedDoc, confTableRow, false);

        }

        /// <summary>Create and store the PDF file</summary>
        /// <param name="di">Dorneno Item</param>
        /// <param name="diBlob">Dorneno Item Blob</param>
        /// <returns>Full path of the generated PDF file</returns>
        public string CreatePDFFile(IDornenoItem di, IDornenoItemBlob diBlob)
        {
            // Full path of the generated PDF file
            string sFilePath = string.Empty;

            try
            {
                // The temp folder must exist before templates are read, so that KeepTempCopy has a
                // target.
                string sTempPath = CreateTempPath();
                StringBuilder chaptersHtml = new StringBuilder();
                StringBuilder pdfHtml = new StringBuilder();

                // Cast to IDornenoItemDocument
                IDornenoItemDocument diMainItem = di as IDornenoItemDocument;
                if (diMainItem != null)
                {
                    // Step 1,read the HTML content of the decision PDF
                    string sPdfTempateFile = m_App.WorkFlow.GetDecisionMakingPdfTemplatePath(FinalPdf, true, di, "proposaltemplate.html", string.Empty);
                    pdfHtml.Append(m_App.WorkFlow.GetDecisionMakingPdfTemplateHtml(sPdfTempateFile, "proposaltemplate.html"));
                    KeepTempCopy(sTempPath, sPdfTempateFile);

                    // Step 2, replace Default %HEADER%
                    if (pdfHtml.ToString().Contains("%DEFAULTHEADER%"))
                    {
                        string strCaseHeaderHtml = string.Empty;
                        string curDescription = string.Empty;
                        // There is no break, so the last case type document whose description
                        // matches the container title wins. With no match the header is replaced
                        // by an empty string.
                        foreach (CaseTypeDocument caseTypeDoc in diMainItem.ExclusiveParentFolderItem.CaseType.CaseTypeDocuments.CaseTypeDocument)
                        {
                            if (caseTypeDoc != null && caseTypeDoc.CaseTypeDocumentData != null)
                            {
                                curDescription = DornenoGlobal.ConvertNullAndTrim(caseTypeDoc.CaseTypeDocumentData.Description);
                                if (string.Compare(diMainItem.Container.Title, curDescription, true) == 0)
                                {
                                    strCaseHeaderHtml = caseTypeDoc.CaseTypeDocumentData.GenericDescription;
                                }
                            }
                        }

                        pdfHtml = pdfHtml.Replace("%DEFAULTHEADER%", strCaseHeaderHtml);
                    }

                    // Stap 3, vervang itemmetatag %ITEMMETADATA%
                    if (pdfHtml.ToString().Contains("%ITEMMETADATA%"))
                    {
                        pdfHtml = pdfHtml.Replace("%ITEMMETADATA%", CreateItemMetaData(diMainItem, m_App, sTempPath, "decisionmetadatatemplate.html"));
                    }

                    // Stap 4, vervang itemmetatag %CHAPTERSMETADATA%
                    var tocHtml = string.Empty;
                    var bCapturingTextOfTOC = false;
                    // TOC entries are only collected when the template asks for a table of
                    // contents.
                    if (pdfHtml.ToString().Contains("%TABLEOFCONTENTS%"))
                    {
                        bCapturingTextOfTOC = true;
                    }

                    // Haal de hoofdstukken op uit het dossier
                    GetRelItemKeysParameters parametersChaptersMetaData = new GetRelItemKeysParameters();

                    //Get pdf chaptermetadata template
                    string sChapterTemplateFile = m_App.WorkFlow.GetDecisionMakingPdfTemplatePath(FinalPdf, true, di, "chaptertemplate.html", string.Empty);
                    string chapterTemplate = m_App.WorkFlow.GetDecisionMakingPdfTemplateHtml(sChapterTemplateFile, "chaptertemplate.html");
                    KeepTempCopy(sTempPath, sChapterTemplateFile);


                    // Custom fields DECISIONCHAPTER 
                    parametersChaptersMetaData = new GetRelItemKeysParameters();
                    // Chapters are numbered by position in SEQUENCE order, not by the SEQUENCE
                    // value. For example, sequences 10, 20 and 30 fill %CHAPTER1%, %CHAPTER2% and
                    // %CHAPTER3%.
                    parametersChaptersMetaData.OrderBy = "SEQUENCE";
                    string[] arrayRelKeys = diMainItem.GetRelItemKeys("DECISIONCHAPTER", "DOCUMENTCHAPTER", true, parametersChaptersMetaData);

                    // Iterate in order to obtain the chapter sequence
                    int iChapterOrder = 1;
                    var chaptersCaptured = string.Empty;
                    foreach (string itemKey in arrayRelKeys)
                    {
                        // This prefix without the closing % is only a prefilter. "%CHAPTER1" also
                        // matches %CHAPTER1_NAME%, %CHAPTER1_TEXT% and %CHAPTER12%, and the exact
                        // placeholders are tested below.
                        string sChapterPlaceholder = "%CHAPTER" + iChapterOrder.ToString();
                        if (pdfHtml.ToString().Contains(sChapterPlaceholder))
                        {
                            string sChapterName = m_App.Item.QueryField("TEXT1", itemKey);
                            string chapterText = m_App.Item.GetMemoDataFromXml(itemKey, MemoNode.MemoData, string.Empty);
                            sChapterPlaceholder = sChapterPlaceholder + "%";

                            // Replace whole Chapter Html with your new chapter Html
                            if (pdfHtml.ToString().Contains(sChapterPlaceholder))
                            {
                                // Keys are wrapped in pipes so the later IndexOf matches whole
                                // keys only. A chapter placed through any placeholder is left out
                                // of %CHAPTERS%.
                                chaptersCaptured = chaptersCaptured + "|" + itemKey + "|";
                                // Puts two line breaks in front of every occurrence, so the
                                // chapter block inserted next starts on its own lines.
                                pdfHtml.Replace(sChapterPlaceholder, "</br></br>" + sChapterPlaceholder);

                                if (m_App.Config.UseDefaultFontOfHtmlEditorForDecisionMakingPDF)
                                {
                                    // Re-use the content of the Chapterfield, remove font formatting .. none of the current font formatting is done by app core
                                    chapterText = RemoveFontStylesFromHtml(chapterText);
                                }
                                // Chapters placed by number get no bookmark, so %TOCLINK% is
                                // emptied and they never appear in the table of contents.
                                pdfHtml = pdfHtml.Replace(sChapterPlaceholder, chapterTemplate.Replace("%CHAPTERNAME%", sChapterName).Replace("%CHAPTERTEXT%", chapterText).Replace("%TOCLINK%", string.Empty));
                            }

                            // Placeholder for content or caption only
                            if (pdfHtml.ToString().Contains("%CHAPTER" + iChapterOrder.ToString() + "_NAME%"))
                            {
                                chaptersCaptured = chaptersCaptured + "|" + itemKey + "|";
                                pdfHtml = pdfHtml.Replace("%CHAPTER" + iChapterOrder.ToString() + "_NAME%", sChapterName);
                            }

                            if (pdfHtml.ToString().Contains("%CHAPTER" + iChapterOrder.ToString() + "_TEXT%"))
                            {
                                chaptersCaptured = chaptersCaptured + "|" + itemKey + "|";
                                pdfHtml = pdfHtml.Replace("%CHAPTER" + iChapterOrder.ToString() + "_TEXT%", chapterText);
                            }
                        }

                        // Incremented for every chapter, even without a placeholder, so numbers
                        // stay tied to position.
                        iChapterOrder++;
                    }

                    // Overige hoofdstukken op volgorde van de rangschikking
                    if (pdfHtml.ToString().Contains("%CHAPTERS%"))
                    {
                        // Create a table of contents in case it is requested from the template
                        var bookmarkId = string.Empty;

                        if (arrayRelKeys != null)
                        {
                            int tocNr = 1;
                            var strClassOrStyle = string.Empty;

                            // Determine wether to use classnames or inline css based on template usage of table-of-contents
                            if (pdfHtml.ToString().Contains("table-of-contents"))
                            {
                                // When the template styles table-of-contents itself, links use its
                                // class. Otherwise inline styling is used.
                                strClassOrStyle = "class='a-table-of-contents'";
                            }
                            else
                            {
                                strClassOrStyle = "style='text-align:left;text-decoration:none;color:black;font-size:9px;'";
                            }

                            foreach (string itemKey in arrayRelKeys)
                            {
                                if (chaptersCaptured.IndexOf("|" + itemKey + "|", StringComparison.InvariantCultureIgnoreCase) < 0)
                                {
                                    string sChapterName = m_App.Item.QueryField("TEXT1", itemKey);

                                    // Multiple usage or having single dot in bookmark results in a protected view, use unique incrementing number
                                    bookmarkId = tocNr + sChapterName;

                                    // Concatenate the hard URL's into an TOC based on the current chapter
                                    if (bCapturingTextOfTOC)
                                    {
                                        // The href must equal the %TOCLINK% value written into the
                                        // chapter template below, or the link has no target.
                                        tocHtml += string.Format("<li class='li-table-of-contents'><a {0} href='#{1}'>{2}</a></li>", strClassOrStyle, bookmarkId, sChapterName);
                                    }

                                    string chapterContent = m_App.Item.GetMemoDataFromXml(itemKey, MemoNode.MemoData, string.Empty);

                                    if (m_App.Config.UseDefaultFontOfHtmlEditorForDecisionMakingPDF)
                                    {
                                        // Remove any font styling from the stored html
                                        chapterContent = RemoveFontStylesFromHtml(chapterContent);
                                    }

                                    chaptersHtml.Append(chapterTemplate.Replace("%CHAPTERNAME%", sChapterName).Replace("%CHAPTERTEXT%", chapterContent).Replace("%TOCLINK%", bookmarkId));
                                }

                                tocNr++;
                            }
                        }

                        // %TABLEOFCONTENTS% is only replaced together with %CHAPTERS%. In a
                        // template without %CHAPTERS% it is left in place.
                        pdfHtml.Replace("%TABLEOFCONTENTS%", tocHtml);
                        pdfHtml.Replace("%CHAPTERS%", chaptersHtml.ToString());
                    }

                    // First handle any image tokens and store images as files
                    // Store converted HTML as Unicode UTF-16 with BOM
                    {

                        // Create local file (required by charting extension)
                        string sPDFHtmlFile = sTempPath + diMainItem.ItemKey + ".html";
                        {

                            // Insert imgtokens as img src paths and remember generated token files (id's)
                            string sImgTokens = m_App.WorkFlow.InsertImgToken(diMainItem, pdfHtml);

                            // Make sure img tags start on a new line
                            // Prevents Aspose.HTML from replacing " />" in src path details into " reconvert/>" duplicating the attribute value
                            pdfHtml.Replace(@"><br />", ">\r\n<br />");

                            // Clear default white space and replace with empty string
                            pdfHtml.Replace("<img alt=\"\" src=\"null\" />", string.Empty);

                            {
                                string sFinalHtml = pdfHtml.ToString();

                                // Remove img tags pointing to a missing link: Aspose will output error downloading link to stream
                                RemoveInvalidImgSrc(ref sFinalHtml, m_App.Config.AspxSite);

                                // Core, Quill and override styles are only added when the template
                                // has a </style> tag after position 0.
                                int iStyleEndPos = sFinalHtml.IndexOf("</style>", StringComparison.InvariantCultureIgnoreCase);
                                if (iStyleEndPos > 0)
                                {

                                    // Append core styling to the HTML
                                    var styleCore = DornenoQuill.FontsCss(m_App, DornenoQuill.FontsCssStyle.Core);

                                    // Do not append PDF-FONTS anymore, since we can not securely determine config availability for downwards compatibility
                                    // (may be useful, since it differs greatly from HTML-FONTS)

                                    // Append PDF-CORE and any global Quill table cell formattings
                                    var styleQuill = DornenoQuill.CoreCss(m_App);

                                    // Core and Quill CSS go directly before the first </style>,
                                    // after the template's own rules in that block.
                                    sFinalHtml = sFinalHtml.Substring(0, iStyleEndPos) +
                                        Environment.NewLine +
                                        styleCore +
                                        styleQuill +
                                        sFinalHtml.Substring(iStyleEndPos);

                                    // Only for Decisionmaking, since PDF-qCore / PDF-qChart css define a overriding font-family today
                                    // Use highest priority for these delivered styles, but with respect to apply it only to tableData-cells
                                    StringBuilder assembleStyling = new StringBuilder();

                                    // Add overriding styling (allows user to override base and other core styling at own risk)
                                    // Borders
                                    if (!string.IsNullOrWhiteSpace(m_App.Config.QuillTableGridlineStyle))
                                    {
                                        // Doubled braces are AppendFormat escapes for literal CSS
                                        // braces.
                                        assembleStyling.AppendFormat("\r\n .chaptervalues th, .chaptervalues td {{ border: {0}; padding: 4pt; }}", m_App.Config.QuillTableGridlineStyle);
                                    }

                                    // Font family
                                    assembleStyling.AppendFormat("\r\n .chaptervalues td {{ font-family: {0} }}", m_App.Config.QuillDefaultFont);

                                    // Font sizes
                                    if (m_App.Config.UseDefaultFontOfHtmlEditorForDecisionMakingPDF)
                                    {
                                        // Use the same font-size as the text editor
                                        assembleStyling.AppendFormat("\r\n .chaptervalues, .chaptervalues td {{ font-size: {0} }}", m_App.Config.QuillDefaultFontSize);
                                        // Applies the editor font size to every table, not only
                                        // chapter values.
                                        assembleStyling.AppendFormat("\r\n table {{ font-size : {0} }}", m_App.Config.QuillDefaultFontSize);
                                    }

                                    if (assembleStyling.Length > 0)
                                    {
                                        // Make sure it starts on a new line (overlaps with or after styleFonts</style>)
                                        assembleStyling.AppendLine();

                                        sFinalHtml = sFinalHtml.Substring(0, iStyleEndPos) +
                                            assembleStyling.ToString() +
                                            sFinalHtml.Substring(iStyleEndPos);
                                    }
                                }



                                File.WriteAllText(sPDFHtmlFile, sFinalHtml, Encoding.Unicode);

                                // Genereer de PDF met Aspose.Pdf
                                sFilePath = DornenoGlobal.AssemblePath(sTempPath, GetFileName(diMainItem, diBlob));
                                string sHeaderLogoPath = m_App.WorkFlow.GetDecisionMakingPdfTemplatePath(FinalPdf, true, di, "decisionheaderlogo.png", string.Empty);
                                string sHeaderTemplate = CreateItemMetaData(diMainItem, m_App, sTempPath, "decisionheadertemplate.html");
                                string sFooterTemplate = CreateItemMetaData(diMainItem, m_App, sTempPath, "decisionfootertemplate.html");

                                // Memory is collected right before the conversion call.
                                GC.Collect();
                                // On conversion failure the HTML file is copied to the .PDF path.
                                // The caller then finds the file and stores HTML content under a
                                // .PDF name.
                                if (!DornenoAspose.CreateHtmlToPdf(sPDFHtmlFile, sFilePath, true, sHeaderLogoPath, false, false, m_App, sHeaderTemplate, sFooterTemplate))
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("Failed to create PDF from {0}, HTML page will be copied to {1} instead", sPDFHtmlFile, sFilePath), "WARNING");
                                    DornenoFSO.CopyFile(sPDFHtmlFile, sFilePath, true);
                                }

                                if (!m_App.Config.DMKeepIntermediateFiles)
                                {
                                    // The intermediate HTML is kept only when intermediate files
                                    // are configured to be kept.
                                    DornenoFSO.DeleteFile(sPDFHtmlFile);
                                }
                                // Tokens are removed only after conversion, because the img src
                                // paths inserted by InsertImgToken are read while the PDF is
                                // rendered.
                                m_App.Blob.RemoveToken(sImgTokens);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }

            return sFilePath;
        }

        /// <summary>Create temporary path</summary>
        /// <returns>Path to the temporary working folder</returns>
        private string CreateTempPath()
        {
            // If building the configured path throws, the plain TempPath is returned.
            string sTempPath = m_App.Config.TempPath;
            try
            {
                // Evt. vervangen van %TEMP% in de settings bestand
                // Default is in app.config
                // To be used e.g. in: "%TEMP%\\Dorneno\\%Username%\\Decisionmaking\\%Date%\\"

                // Use alternative charseparator on OS level, for internal workings we always use backslash '\'
                sTempPath = DornenoGlobal.AssemblePath(m_App.Config.DMIntermediateFilesFolder.Replace("%TEMP%", sTempPath), DornenoGlobal.StripIlligalDirChars(m_App.User.UserName)).Trim();
                // Separators are normalised to the OS one. For example, a configured
                // "%TEMP%\Dorneno\" becomes "%TEMP%/Dorneno/" on a slash-based OS.
                char cOsCharSeparator = Path.DirectorySeparatorChar;

                string sOsCharSeparator = cOsCharSeparator.ToString();
                sTempPath = sTempPath.Replace(@"\", sOsCharSeparator);
                sTempPath = sTempPath.Replace(@"/", sOsCharSeparator);

                // Store using timestamp
                if (m_App.Config.DMKeepIntermediateFiles)
                {
                    // A timestamp subfolder per run keeps the kept files of successive runs apart.
                    sTempPath = DornenoGlobal.AssemblePath(sTempPath, DornenoGlobal.TimestampString());
                }

                // A trailing separator is required because callers append file names directly, as
                // in sTempPath + ItemKey + ".html".
                if (!sTempPath.EndsWith(sOsCharSeparator))
                {
                    sTempPath += sOsCharSeparator;
                }

                try
                {
                    if (!DornenoFSO.DirectoryExists(sTempPath))
                    {
                        DornenoFSO.CreateDirectory(sTempPath);
                    }
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    // If the folder cannot be created, files go to the upload subfolder of
                    // TempPath, which is not checked or created here.
                    sTempPath = DornenoGlobal.AssemblePath(m_App.Config.TempPath, "upload") + @"\";
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }

            return sTempPath;
        }

        /// <summary>Keep a copy of the file in the temporary working folder</summary>
        /// <param name="sTempPath">Temporary working folder</param>
        /// <param name="sFile">File to copy</param>
        private void KeepTempCopy(string sTempPath, string sFile)
        {
            try
            {
                if (m_App.Config.DMKeepIntermediateFiles)
                {
                    // Missing files, and files already inside the temp folder, are not copied, so
                    // a file is never copied onto itself.
                    if (DornenoFSO.FileExists(sFile) && !sFile.StartsWith(sTempPath, StringComparison.OrdinalIgnoreCase))
                    {
                        DornenoFSO.CopyFile(sFile, DornenoGlobal.AssemblePath(sTempPath, Path.GetFileName(sFile)), true);

                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }

        /// <summary>
        /// Drops every img tag whose src is not an absolute URL under sSite that answers a request.
        /// Removed tags leave iImgPos unchanged, so text shifted into that position is scanned
        /// next. Each check may wait up to 600 ms, so five dead images can add about 3 seconds.
        /// </summary>
        private static void RemoveInvalidImgSrc(ref string sHtml, string sSite)
        {
            int iImgPos = 0;
            do
            {
                iImgPos = sHtml.IndexOf("<img ", iImgPos);
                if (iImgPos > 0)
                {
                    int iImgTagEndPos = sHtml.IndexOf(">", iImgPos + "<img ".Length);
                    // Stops when the tag has no closing '>'.
                    if (iImgTagEndPos <= iImgPos)
                    {
                        break;
                    }

                    iImgTagEndPos += ">".Length;

                    int iSrcPos = sHtml.IndexOf(" src=\"", iImgPos);
                    bool bValidSrcUrl = false;

                    // A src is only accepted when it lies inside the current tag, not in a later
                    // one.
                    if (iSrcPos > 0 && iSrcPos < iImgTagEndPos)
                    {
                        iSrcPos += " src=\"".Length;

                        int iSrcEndPos = sHtml.IndexOf('"', iSrcPos);
                        if (iSrcEndPos > 0 && iSrcEndPos < iImgTagEndPos)
                        {
                            // Only images of the program's own site are asked for; any other source is not valid
                            Uri uriSite, uriSrc;
                            bValidSrcUrl = Uri.TryCreate(sSite, UriKind.Absolute, out uriSite) && Uri.TryCreate(sHtml.Substring(iSrcPos, iSrcEndPos - iSrcPos), UriKind.Absolute, out uriSrc)
                                && uriSite.IsBaseOf(uriSrc) && URLExists(uriSrc.AbsoluteUri);
                        }
                    }

                    if (!bValidSrcUrl)
                    {
                        sHtml = sHtml.Substring(0, iImgPos) + sHtml.Substring(iImgTagEndPos);
                    }
                    else
                    {
                        iImgPos = iImgTagEndPos;
                    }
                }
            }
            while (iImgPos > 0);

            return;
        }

        /// <summary>
        /// Any response within the timeout counts as existing. An error status makes GetResponse
        /// throw, which gives false.
        /// </summary>
        public static bool URLExists(string url)
        {
            bool result = false;

            WebResponse response = null;

            try
            {
                WebRequest webRequest = WebRequest.Create(url);
                webRequest.Timeout = 600; // miliseconds
                response = webRequest.GetResponse();
                result = true;
            }
            catch
            {
                // Do nothing, just returns false
            }
            finally
            {
                if (response != null)
                {
                    // Closing releases the connection held by the response.
                    response.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Each regex removes from the property name up to the next double quote, so later
        /// declarations in the same style attribute go too. For example, style="color:red;
        /// font-size:12px" becomes style="". The match is case sensitive and also hits
        /// background-color:.
        /// </summary>
        private string RemoveFontStylesFromHtml(string sMemoHtml)
        {
            // Remove color: Colour:#FFFFF;
            sMemoHtml = Regex.Replace(sMemoHtml, @"color:[^""]*", string.Empty);

            // Remove default font family: Font-Family: Calibry, Arial, Earth;
            sMemoHtml = Regex.Replace(sMemoHtml, @"font-family:[^""]*", string.Empty);

            // Remove Html5 font elements <font some style, color, etc>
            sMemoHtml = Regex.Replace(sMemoHtml, @"<\s*font[^>]*>", string.Empty);

            // Remove all </font> (not wellknown, their positon might have been relocated due to changes in how it would normally be replaced)
            // Also Aspose.Html seems to throw error: Error parsing </font>, Element '/font' not found in specification
            sMemoHtml = sMemoHtml.Replace(@"</font>", string.Empty);

            return sMemoHtml;
        }

        /// <summary>Determine file name for the PDF</summary>
        /// <param name="diMainItem">Dorneno Item Document</param>
        /// <param name="diBlob">Dorneno Blob Item</param>
        /// <returns>File name of the PDF</returns>
        private string GetFileName(IDornenoItemDocument diMainItem, IDornenoItemBlob diBlob)
        {
            // File name of the PDF
            string sFileName = string.Empty;

            try
            {
                // Existing blob item
                if (diBlob != null)
                {
                    // An existing blob derives the name from its own file.
                    sFileName = diBlob.GetNewFileNameForItem(".PDF");
                }
                // New blob item
                else if (diMainItem != null)
                {
                    // A new blob is named after the container TEXT1 plus the item sequence. For
                    // example, "Budget" with sequence 7 gives "Budget_7.PDF". With no blob and no
                    // item the name is empty.
                    sFileName = DornenoGlobal.StripIlligalDirChars(DornenoGlobal.ConvertNullAndTrim(diMainItem.Container.ItemDataRow["TEXT1"]));

                    // Uniqueness of the requested file name: Add the sequence number
                    string sNr = DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow["IT_SEQUENCE"]);
                    if (!string.IsNullOrEmpty(sNr))
                    {
                        sFileName = sFileName + "_" + sNr;
                    }

                    sFileName += ".PDF";
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }

            return sFileName;
        }

        /// <summary>Create the required meta data based on given templates</summary>
        /// <param name="diMainItem">Dorneno Item Document</param>
        /// <param name="oApp">Dorneno App</param>
        /// <param name="sTempPath">Temporary path</param>
        /// <param name="sTemplateName">Name of the template</param>
        /// <returns>Replaced template</returns>
        private string CreateItemMetaData(IDornenoItem diMainItem, App oApp, string sTempPath, string sTemplateName)
        {
            string sTemplate = string.Empty;
            try
            {
                if (diMainItem != null)
                {
                    string sTemplateFile = oApp.WorkFlow.GetDecisionMakingPdfTemplatePath(FinalPdf, true, diMainItem, sTemplateName, string.Empty);
                    sTemplate = oApp.WorkFlow.GetDecisionMakingPdfTemplateHtml(sTemplateFile, sTemplateName);
                    KeepTempCopy(sTempPath, sTemplateFile);

                    diMainItem.AllFields = true;
                    string sFieldName = string.Empty;
                    foreach (DornenoField field in diMainItem.FormFields)
                    {
                        sFieldName = field.Field;
                        // A field is only processed when its name occurs in the template. Both
                        // %FIELD_DESCRIPTION% and %FIELD% are then filled.
                        if (sTemplate.Contains(sFieldName))
                        {
                            sTemplate = sTemplate.Replace("%" + sFieldName + "_DESCRIPTION%", field.Description);

                            switch (field.FieldType)
                            {
                                case App.FieldType.Date:
                                    DateTime date = DornenoGlobal.ConvertNullToDate(diMainItem.ItemDataRow[sFieldName]);
                                    // An empty or unset date gives an empty string instead of
                                    // DateTime.MinValue.
                                    sTemplate = sTemplate.Replace("%" + sFieldName + "%", date == DateTime.MinValue ? string.Empty : DornenoDate.CustomDateFormat(date, oApp.User.Language, false));
                                    break;

                                case App.FieldType.Boolean:
                                    // Written as "True" or "False".
                                    sTemplate = sTemplate.Replace("%" + sFieldName + "%", DornenoGlobal.ConvertNullToBool(diMainItem.ItemDataRow[sFieldName]).ToString());
                                    break;

                                default:
                                    switch (sFieldName.ToUpper())
                                    {
                                        case "SEQUENCE":
                                            // The value comes from the IT_ column, and both
                                            // %SEQUENCE% and %IT_SEQUENCE% receive it.
                                            sTemplate = sTemplate.Replace("%" + sFieldName + "%", DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow["IT_" + sFieldName]));
                                            sTemplate = sTemplate.Replace("%IT_" + sFieldName + "%", DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow["IT_" + sFieldName]));
                                            break;
                                        case "SALUTATION":
                                            string unitName = DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow[sFieldName]);
                                            // The stored value is an organizational unit code that
                                            // is shown by name.
                                            unitName = oApp.Item.GetOrganizationalUnitNameFromCode(unitName);
                                            sTemplate = sTemplate.Replace("%" + sFieldName + "%", unitName);
                                            break;
                                        default:
                                            sTemplate = sTemplate.Replace("%" + sFieldName + "%", DornenoGlobal.ConvertNullAndTrim(diMainItem.ItemDataRow[sFieldName]));
                                            break;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }

            // Placeholders without a matching field stay in the text. A null item gives an empty
            // string.
            return sTemplate;
        }

        /// <summary>Create and link the decision PDF to the main item</summary>
        /// <param name="diMainItem">Dorneno object of the main item</param>
        /// <param name="sItemKey">Itemkey of the final pdf in case of regenerate</param>
        public void LinkDecisionPdf(IDornenoItem diMainItem, string sItemKey)
        {
            try
            {
                //Instantie van DornenoItemBlob aanmaken
                IDornenoItemBlob diPdfBlob = new DornenoItemBlob();
                // Voordat het item gebruikt kan worden moet er eerst een DornenoApp worden toegevoegd
                diPdfBlob.Application = m_App;

                bool overwrite = false;
                if (string.IsNullOrEmpty(sItemKey))
                {
                    // A new blob is created under the main item with a fresh UID.
                    diPdfBlob.NewItem(diMainItem.ItemKey, DornenoObjectType.Blob, DornenoGlobal.DornenoGetUID());
                }
                else
                {
                    overwrite = true;
                    // If the key does not resolve to a blob, diPdfBlob is null and nothing is
                    // generated.
                    diPdfBlob = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sItemKey, m_App, DornenoObjectType.Blob) as IDornenoItemBlob;
                }

                if (diPdfBlob != null)
                {
                    string sPdfFileName = CreatePDFFile(diMainItem, diPdfBlob);

                    // CreatePDFFile returns an empty path on failure, so nothing is stored.
                    if (File.Exists(sPdfFileName))
                    {
                        // Store the original file name of a new PDF
                        if (!overwrite)
                        {
                            // Only new blobs record the file name, and overwrites keep the earlier
                            // one.
                            diPdfBlob.ItemDataRow["SUBJECT2"] = Path.GetFileName(sPdfFileName);
                        }

                        diPdfBlob.ItemDataRow["TEXT1"] = FinalPdf ? m_App.LoadString("DECISION_FINALPDF_TITLE") : m_App.Item.BookName(diMainItem.ContainerItemKey);
                        // Every generated PDF, concept or final, carries PROPOSALPDF, which is
                        // what all the PDF lookups filter on.
                        diPdfBlob.ItemDataRow["ITEMTYPE_KEY2"] = "PROPOSALPDF";
                        diPdfBlob.ItemDataRow["BOL9"] = "1";
                        // Metadata is committed before the file is stored or updated.
                        diPdfBlob.Commit();

                        if (overwrite)
                        {
                            diPdfBlob.Update(sPdfFileName, true);
                        }
                        else
                        {
                            diPdfBlob.StoreFile(diMainItem.ItemKey, sPdfFileName, Path.GetFileName(sPdfFileName));
                        }

                        // Apply file confidentiality
                        // Do not apply if final pdf item is reused
                        if (!FinalPdf || (FinalPdf && !overwrite))
                        {
                            // Skipped only when an existing final PDF blob is overwritten. New
                            // blobs and concept regenerations always get confidentiality applied.
                            SetFileConfidentiality(diMainItem, diPdfBlob);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
        }
    }
}
