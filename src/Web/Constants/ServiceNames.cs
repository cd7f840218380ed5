namespace NationalInstruments.Web.Constants
{
    /// <summary>
    /// Describes the service names used via filesystem web service.
    /// </summary>
    public class ServiceNames
    {
        /// <summary>
        /// The service name for a query to the FSWS itself
        /// </summary>
        public const string Fsws = "fsws";

        /// <summary>
        /// The service name for uploading data
        /// </summary>
        public const string UploadSingle = "uploadsingle";
        /// <summary>
        /// The service name for downloading data
        /// </summary>
        public const string DownloadSingle = "downloadsingle";
        /// <summary>
        /// The service name for obtaining listings of remote directories
        /// </summary>
        public const string DirList = "dirlist";
        /// <summary>
        /// The service name for deleting a single file
        /// </summary>
        public const string DeleteSingle = "deletesingle";
        /// <summary>
        /// The service name for deleting multiple files
        /// </summary>
        public const string DeleteMultiple = "deletemultiple";
        /// <summary>
        /// The service name for creating a single, non-recursive directory
        /// </summary>
        public const string CreateDir = "createdir";
        /// <summary>
        /// The service name for deleting a single directory
        /// </summary>
        public const string DeleteDir = "deletedir";
        /// <summary>
        /// The service name for deleting multiple directories
        /// </summary>
        public const string DeleteDirs = "deletedirs";
        /// <summary>
        /// The service name for renaming or moving a file or directory
        /// </summary>
        public const string MoveFile = "movefile";
        /// <summary>
        /// The service name for moving multiple files or directories at once
        /// </summary>
        public const string MoveFiles = "movefiles";
        /// <summary>
        /// The service name for duplicating a file or directory to a different location
        /// </summary>
        public const string CopyFile = "copyfile";
        /// <summary>
        /// The service name for duplicating multiple files or directories at once, and having individual control of copy destinations
        /// </summary>
        public const string CopyFiles = "copyfiles";
        /// <summary>
        /// The service name for changing the timestamps associated with a file or directory
        /// </summary>
        public const string TouchFile = "touchfile";

        /// <summary>
        /// A private constructor stops instances being made, so the class serves only as a holder
        /// for the service-name constants.
        /// </summary>
        private ServiceNames()
        {
        }
    }
}
