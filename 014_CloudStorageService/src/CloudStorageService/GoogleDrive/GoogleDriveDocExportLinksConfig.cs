using System;
using System.Collections.Generic;

namespace CloudStorageService.GoogleDrive
{
    /// <summary>
    /// This class holds the export links for downloading google docs.
    /// The downloads will be exported to various file formats (based on user selection)
    /// 
    /// Only Google Docs, Slides, Sheets, Drawings and Forms do not have default file download links.
    /// 
    /// See https://developers.google.com/drive/v2/reference/files for more details on exportLinks
    /// </summary>
    internal class GoogleDriveDocExportLinksConfig
    {
        /// <summary>
        /// Maps each Google-native MIME type to the export formats it accepts. The first entry of
        /// each array is the format this class uses.
        /// </summary>
        Dictionary<String,String[]> _exportLinksConfig;
        Dictionary<String,String> _exportDocumentType;
        Dictionary<String, System.Uri> _exportDownloadUrl;

        /// <summary>
        /// constructor initializes the dictionary objects.
        /// export download urls still need to filled up with respective download urls.
        /// </summary>
        public GoogleDriveDocExportLinksConfig(ExportLinks exportLinks)
        {
            _exportLinksConfig = new Dictionary<String, String[]>
            {
                {"application/vnd.google-apps.document", new [] {"MicrosoftWord", "OpenDocument", "HTML", "RTF", "TEXT","PDF"}},
                { "application/vnd.google-apps.presentation", new[] {"PowerPoint", "TEXT", "PDF"}},
                { "application/vnd.google-apps.drawing", new[] {"PNG", "JPEG", "SVG", "PDF"}},
                { "application/vnd.google-apps.form", new[] { "MicrosoftExcel","OpenOfficeSpreadsheet", "PDF"}},
                { "application/vnd.google-apps.spreadsheet", new[] { "MicrosoftExcel","OpenOfficeSpreadsheet", "PDF"}}
            };
            // File extension per export format name. Keys must match the names used in the arrays
            // above and in the download URL table below.
            _exportDocumentType = new Dictionary<String, String>
            {
                {"MicrosoftWord","doc"},
                {"MicrosoftExcel","xls"},
                {"PowerPoint","pptx"},
                {"OpenDocument","odt"},
                {"OpenOfficeSpreadsheet","ods"},
                {"TEXT", "txt"},
                {"RTF", "rtf"},
                {"HTML", "html"},
                {"PDF", "pdf"},
                {"PNG", "png"},
                {"JPEG", "jpeg"},
                {"SVG", "svg"},
            };

            // Export URL per format name, taken from the file's exportLinks. A value stays null
            // when no link was given for that format.
            _exportDownloadUrl = new Dictionary<String, System.Uri> 
            {
                {"MicrosoftWord", exportLinks.MicrosoftWord},
                {"MicrosoftExcel", exportLinks.MicrosoftExcel},
                {"PowerPoint", exportLinks.PowerPoint},
                {"OpenDocument", exportLinks.OpenDocument},
                { "OpenOfficeSpreadsheet", exportLinks.OpenOfficeSpreadsheet},
                {"TEXT", exportLinks.TEXT},
                {"RTF", exportLinks.RTF},
                {"HTML", exportLinks.HTML},
                {"PDF", exportLinks.PDF},
                {"PNG", exportLinks.PNG},
                {"JPEG", exportLinks.JPEG},
                {"SVG", exportLinks.SVG},
            };
        }

        /// <summary>
        /// This method is used to validate if an mime type is an export file type
        /// </summary>
        public Boolean ValidateMimeType(String mimeType)
        {
            // Only the five Google-native types listed above count; folders and ordinary uploads
            // return false.
            return _exportLinksConfig.ContainsKey(mimeType);
        }

        /// <summary>
        /// Gets the document type based on the mime type.
        /// </summary>
        /// <param name="mineType"></param>
        /// <returns></returns>
        public String GetDocumentType(String mineType)
        {
            // Precondition: ValidateMimeType must be true for this type, otherwise GetExportTypes
            // returns null and indexing it throws.
            String documentType = null;
            var exportLinks = this.GetExportTypes(mineType);
            // Uses the first listed format, e.g. a spreadsheet gives "MicrosoftExcel" and so
            // "xls". Reordering an array changes both this extension and the URL below.
            _exportDocumentType.TryGetValue(exportLinks[0], out documentType);
            return documentType;
        }

        /// <summary>
        /// Same precondition as GetDocumentType. ToString also needs a non-null link for the first
        /// format.
        /// </summary>
        public String GetDownloadUrlForGoogleDoc(String mineType)
        {
            System.Uri downloadUrl = null;
            var exportLinks = this.GetExportTypes(mineType);
            _exportDownloadUrl.TryGetValue(exportLinks[0], out downloadUrl);
            return downloadUrl.ToString();
        }

        private String[] GetExportTypes(String mineType)
        {
            String[] exportLinks = null;
            _exportLinksConfig.TryGetValue(mineType, out exportLinks);
            return exportLinks;
        }
    }
}
