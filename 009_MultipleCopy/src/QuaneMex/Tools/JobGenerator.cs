using System;
using System.IO;
using System.Security;
using QuaneMex.Global.Controls;

namespace QuaneMex.Tools
{
    /// <summary>
    /// Writes the job files that the burner windows are handed, into the app data folder, and
    /// names the image files of disc copies, in the temp folder (Utils.GetOptionTempFilePath).
    /// </summary>
    class JobGenerator
    {
        private String quaneMexFolder;
        private String tempFolder;

        public JobGenerator()
        {
            quaneMexFolder = Utils.GetAppDataPath();
            DirectoryInfo di = new DirectoryInfo(quaneMexFolder);
            if (!di.Exists)
            {
                di.Create();
            }
            UpdateTempFilePath();
        }

        /// <summary>
        /// Reads the temp folder again, after the options have changed.
        /// </summary>
        public void UpdateTempFilePath()
        {
            tempFolder = Utils.GetOptionTempFilePath();
            DirectoryInfo di = new DirectoryInfo(tempFolder);
            if (!di.Exists)
            {
                di.Create();
            }
        }

        /// <summary>
        /// For example drive "D" gives "&lt;temp folder&gt;\gi_D_&lt;time&gt;.gi".
        /// </summary>
        public String generateDiscToGIFileName(String device)
        {
            return generateFileName(tempFolder, "gi_" + device, ".gi");
        }

        public String generateJob(MultipleBurnerJob job)
        {
            // The drive is part of the name, so jobs sent to several drives at once don't share a
            // file.
            String fileName = generateFileName(quaneMexFolder, job.TYPE + "_" + job.Path, ".xml");
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            using (StreamWriter fileWriter = new StreamWriter(fileName))
            {
                fileWriter.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                fileWriter.WriteLine("<MultipleBurnerJob>");
                fileWriter.WriteLine("\t<type>" + job.TYPE + "</type>");
                fileWriter.WriteLine("\t<disctogi>" + job.DISCTOGI + "</disctogi>");
                fileWriter.WriteLine("\t<source>" + SecurityElement.Escape(job.SOURCE) + "</source>");
                fileWriter.WriteLine("\t<disctype>" + job.DISCTYPE + "</disctype>");
                fileWriter.WriteLine("\t<burnnumber>" + job.BurnNumber + "</burnnumber>");
                fileWriter.WriteLine("\t<path>" + job.Path + "</path>");
                fileWriter.WriteLine("\t<discformat>" + job.Format + "</discformat>");
                fileWriter.WriteLine("\t<sourcedrive>" + job.SourceDrive + "</sourcedrive>");
                fileWriter.WriteLine("\t<targetdevicesflags>" + job.TargetDevicesFlags + "</targetdevicesflags>");
                fileWriter.WriteLine("</MultipleBurnerJob>");
            }

            return fileName;
        }

        private String generateFileName(String folder, String name, String fileExtension)
        {
            return Path.Combine(folder, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + fileExtension);
        }
    }
}
