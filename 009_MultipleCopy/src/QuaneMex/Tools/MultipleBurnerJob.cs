namespace QuaneMex.Tools
{
    /// <summary>
    /// One job for a burner window, as MultipleBurnerMessageManager fills it in. JobGenerator
    /// writes each value into the job file as an element of the same name in lower case.
    /// </summary>
    internal class MultipleBurnerJob
    {
        public string TYPE { get; set; }

        public int DISCTOGI { get; set; }

        public string SOURCE { get; set; }

        public int DISCTYPE { get; set; }

        public int BurnNumber { get; set; } = 1;

        /// <summary>
        /// The drive the job runs on.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The disc format the burner read from the source disc, written as &lt;discformat&gt;.
        /// </summary>
        public int Format { get; set; }

        public string SourceDrive { get; set; }

        /// <summary>
        /// One bit per other target drive, 1 &lt;&lt; (letter - 'A').
        /// </summary>
        public int TargetDevicesFlags { get; set; }
    }
}
