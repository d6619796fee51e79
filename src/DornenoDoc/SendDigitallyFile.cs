namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A file that is sent digitally with its item.
    /// </summary>
    public class SendDigitallyFile
    {
        /// <summary>
        /// Key of the file (blob) item.
        /// </summary>
        public string FileKey { get; set; }

        /// <summary>
        /// Name of the file.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Extension of the file.
        /// </summary>
        public string Extension { get; set; }
    }
}
