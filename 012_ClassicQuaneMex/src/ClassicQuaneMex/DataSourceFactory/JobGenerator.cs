/*
 * Writes burn job files into the application data folder from Util.GetAppDataPath and creates that
 * folder on construction. generateJob names the file from the job type and the current local time.
 * It copies the job's source list to a sibling "_backup.xml" file, points the job at that copy,
 * and then writes each job property as an escaped XML element. The returned path is what
 * CommandBurnerMessager hands to the burner process.
 */
using System;
using System.IO;
using System.Text;  
namespace ClassicQuaneMex.DataSourceFactory
{
    class JobGenerator
    {
        private String quaneMexFolder;
        public JobGenerator()
        {
            quaneMexFolder = QuaneMex.DataSourceFactory.Util.GetAppDataPath();
            DirectoryInfo di = new DirectoryInfo(quaneMexFolder);
            if (!di.Exists)
            {
                di.Create();            
            }        
        }

        /// <summary>
        /// Only builds a path with type "gi" and a .gi extension under the same naming scheme; no
        /// file is created.
        /// </summary>
        public String generateDiscToGIFileName()
        {
            return generateFileName("gi", ".gi");
        }



        public String generateJob(CommandBurnerJob job)
        {
            String fileName = generateFileName(job.TYPE, ".xml");
            // Names have one-second resolution, so two jobs of the same type started in the same
            // second map to one file, and the later one replaces the earlier.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            
            
            // Creating and disposing leaves an empty file. The StreamWriter below opens the same
            // path again and overwrites it.
            File.Create(fileName).Dispose();
            
            // Runs before writing, so the source element holds the backup path rather than the
            // original list path.
            backupFileListToBurn(ref job);
            
            using (StreamWriter fileWriter = new StreamWriter(fileName))
            {
                // A StreamWriter given only a path writes UTF-8 without a byte order mark, which
                // agrees with the declared encoding.
                fileWriter.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");// W A R N I N G Please use "UTF - 8" 
                fileWriter.WriteLine("<MultipleBurnerJob>");
                fileWriter.WriteLine("\t<type>" + xmlText(job.TYPE) + "</type>");

                fileWriter.WriteLine("\t<disctogi>" + xmlText(job.DISCTOGI) + "</disctogi>");
                fileWriter.WriteLine("\t<source>" + xmlText(job.SOURCE) + "</source>");
                fileWriter.WriteLine("    <disctype>" + xmlText(job.DISCTYPE) + "</disctype>");
                fileWriter.WriteLine("    <burnnumber>" + xmlText(job.BurnNumber) + "</burnnumber>");
                fileWriter.WriteLine("    <password>" + xmlText(job.PASSWORD) + "</password>");
                fileWriter.WriteLine("    <volumnlabel>" + xmlText(job.VOLUMNLABLE) + "</volumnlabel>");

                fileWriter.WriteLine("</MultipleBurnerJob>");
            }

            return fileName;

        }


        private static String xmlText(Object value)
        {
            // SecurityElement.Escape replaces <, >, &, quotes and apostrophes. Numbers pass
            // through ToString in the current culture. A null value concatenates as nothing, which
            // leaves an empty element.
            return value == null ? null : System.Security.SecurityElement.Escape(value.ToString());
        }

        private void backupFileListToBurn(ref CommandBurnerJob job)
        {
            if (job.TYPE != "burn")
            {
                return;
            }

            if (job.SOURCE == null)
            {
                return;
            }


            // The whole path is lowercased, so both the copy source and the backup name use the
            // lowercased path. The .xml test is therefore case-insensitive, and a ".XML" file
            // passes too.
            String originFile = job.SOURCE.ToLower();
            if (!originFile.EndsWith(".xml"))
            {
                throw new System.ArgumentException("The source is not a valid xml file");

            }


            // Example: c:\lists\e.xml becomes c:\lists\e_backup.xml. Any existing backup is
            // deleted first, because File.Copy without the overwrite flag throws when the target
            // exists.
            String destinationFile = originFile.Substring(0, originFile.Length - 4) + "_backup.xml";
            if (File.Exists(destinationFile))
            {
                File.Delete(destinationFile);
 
            }


            File.Copy(originFile, destinationFile);

            job.SOURCE = destinationFile;


        }


        private String getTimeStr()
        {
            StringBuilder str = new StringBuilder();

            // DateTime.Now.ToString() follows the current culture, so the pattern varies by
            // locale. Only spaces, slashes and colons become underscores, so a time shown as
            // 1:02:03 PM yields 1_02_03_PM, and other separators such as dots pass through
            // unchanged.
            String time = DateTime.Now.ToString();

            for (int i = 0; i < time.Length; i++)
            {
                if (time[i] == ' ' || time[i] == '/' || time[i] == ':')
                {
                    str.Append('_');
                }
                else
                {
                    str.Append(time[i]);
                }

            }

            return str.ToString();
        }

        private String generateFileName(String type, String fileExtension)
        {
            StringBuilder str = new StringBuilder();
            str.Append(quaneMexFolder);
            str.Append(Path.DirectorySeparatorChar);
            str.Append(type);
            str.Append("_");
            str.Append(getTimeStr());
            str.Append(fileExtension);
            return str.ToString();

        }
 


    }
}
