using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Xml;
using MelsaZa;
using Microsoft.Win32;
using MultipleCopy;
using QuaneMex.Global.Controls;
using Xunit;

namespace QuaneMex.Tests
{
    // MultipleCopy (009) through what its MainWindow calls: FileListDataMgr for the editor's list,
    // MultipleBurnerMessageManager (and its JobGenerator) for the job files, DeviceListMgr for the
    // drives. The app data folder is moved (Mono takes LocalApplicationData from XDG_DATA_HOME) and
    // the temp folder set (Utils.REG_DDT_PATH), so these tests run alone.
    [CollectionDefinition("MultipleCopy", DisableParallelization = true)]
    public class MultipleCopyCollection
    {
    }

    [Collection("MultipleCopy")]
    public class MultipleCopyTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "multicopy-" + Guid.NewGuid().ToString("N"));
        private readonly string xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string appData;

        public MultipleCopyTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            appData = Path.Combine(temp, "Valletra", "QuaneMex");
            Directory.CreateDirectory(Path.Combine(appData, "jobdata"));
            Registry.CurrentUser.CreateSubKey(Utils.REG_DDT_PATH).SetValue(Utils.REG_KEY_TEMPPATH, Path.Combine(temp, "options"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdgDataHome);
            Registry.CurrentUser.DeleteSubKeyTree(Utils.REG_DDT_PATH, false);
            Directory.Delete(temp, true);
        }

        // The manager is internal, and Mono aborts when it checks InternalsVisibleTo on an assembly
        // whose ThemeInfo attribute (WPF) it can't read: it is called by reflection, as written.
        private static object Manager()
        {
            return Activator.CreateInstance(typeof(MultipleBurnJob).Assembly.GetType("QuaneMex.Global.Controls.MultipleBurnerMessageManager", true), true);
        }

        private static object Get(object manager, string name)
        {
            return manager.GetType().GetProperty(name).GetValue(manager);
        }

        // Each job ends in SendCommand's FindWindow (user32): here it is missing and stops the run
        // just after the job file is written; on Windows with no burner window it returns false.
        private static void UpToHandOff(object manager, string method, params object[] args)
        {
            try
            {
                manager.GetType().GetMethod(method).Invoke(manager, args);
            }
            catch (TargetInvocationException e) when (!(e.InnerException is EntryPointNotFoundException || e.InnerException is DllNotFoundException))
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            catch (TargetInvocationException)
            {
            }
        }

        // The job file written for the burner window of one drive ("burn_E", "copy_F").
        private XmlElement Sent(string prefix)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Directory.GetFiles(appData, prefix + "_*.xml").Single());
            return doc.DocumentElement;
        }

        // The editor's jobfile.xml as 012 writes it: a Remove list before E's Add list, and F's.
        private string EditorLists()
        {
            File.WriteAllText(Path.Combine(appData, "jobdata", "jobfile.xml"), "<Root>"
                + "<DriverPath><Name>E</Name><SourcePath>C:\\lists\\ERemove.xml</SourcePath><Operation>Remove</Operation></DriverPath>"
                + "<DriverPath><Name>E</Name><SourcePath>C:\\lists\\E&amp;1.xml</SourcePath><Operation>Add</Operation><AddedFileExistsChecked>No</AddedFileExistsChecked></DriverPath>"
                + "<DriverPath><Name>F</Name><SourcePath>C:\\lists\\F.xml</SourcePath><Operation>Add</Operation></DriverPath></Root>");
            Assert.Null(new FileListDataMgr().GetFileListXmlNameAsDirverPath("G"));
            return new FileListDataMgr().GetFileListXmlNameAsDirverPath("E");
        }

        // DoBurn with E's list. MULTIPLE_BURN sends one command, with one burn, to the first target (E
        // alone here: the other targets' counts go to their windows first); MULTIPLE_COPY5_1 sends one
        // per target (E and D) with its own count (E: 2 of 3).
        [Theory]
        [InlineData(MultiMode.MULTIPLE_BURN, 1)]
        [InlineData(MultiMode.MULTIPLE_COPY5_1, 2)]
        public void BurnWritesTheListForTheFirstTarget(int mode, int burnNumber)
        {
            object manager = Manager();
            ((int[])Get(manager, "BurnOrCopyCountList"))[3] = 1;
            ((int[])Get(manager, "BurnOrCopyCountList"))[4] = 2;
            MultipleBurnJob job = new MultipleBurnJob { FilePath = EditorLists(), BurnCount = 3 };
            Assert.Equal("C:\\lists\\E&1.xml", job.FilePath);
            job.TargetDevices.Add("E");
            if (mode == MultiMode.MULTIPLE_BURN)
            {
                UpToHandOff(manager, "DoCommandBurnJobs", job);
            }
            else
            {
                job.TargetDevices.Add("D");
                UpToHandOff(manager, "DoISOBurnJobs", job);
            }

            XmlElement sent = Sent("burn_E");
            Assert.Equal("burn", sent["type"].InnerText);
            Assert.Equal("0", sent["disctogi"].InnerText);
            Assert.Equal("15", sent["disctype"].InnerText);
            Assert.Equal("C:\\lists\\E&1.xml", sent["source"].InnerText);
            Assert.Equal(burnNumber.ToString(), sent["burnnumber"].InnerText);
            Assert.Equal("E", sent["path"].InnerText);
        }

        // DoLocalBurn: only the first target's window gets the job; the others ride in its flags.
        [Fact]
        public void LocalBurnFlagsTheOtherTargets()
        {
            MultipleBurnJob job = new MultipleBurnJob { FilePath = EditorLists() };
            job.TargetDevices.AddRange(new[] { "E", "D", "G" });
            UpToHandOff(Manager(), "DoCommandLocalBurnJobs", job);

            XmlElement sent = Sent("burn_E");
            Assert.Equal((1 << 3 | 1 << 6).ToString(), sent["targetdevicesflags"].InnerText);
            Assert.Equal("C:\\lists\\E&1.xml", sent["source"].InnerText);
            Assert.Equal("1", sent["burnnumber"].InnerText);
        }

        // DoLocalCopy: a copy job per target, naming the source drive.
        [Fact]
        public void LocalCopyNamesTheSourceDrive()
        {
            MultipleBurnJob job = new MultipleBurnJob();
            job.TargetDevices.Add("E");
            UpToHandOff(Manager(), "DoCommandLocalCopyJobs", "D", job);

            XmlElement sent = Sent("copy_E");
            Assert.Equal("copy", sent["type"].InnerText);
            Assert.Equal("D", sent["sourcedrive"].InnerText);
            Assert.Equal("E", sent["path"].InnerText);
            Assert.Equal("1", sent["burnnumber"].InnerText);
        }

        // DoCopy, then DoCopyToGIFinish: D's disc goes to an image in the temp folder (read
        // again when the options change), the burner writes the disc's format and type into that job,
        // and each target then gets an image-to-disc job with its share of 7 copies (as MainWindow
        // splits them over E, F, D: 3, 2, 2).
        [Fact]
        public void CopyGoesThroughAnImageToEachTarget()
        {
            object manager = Manager();
            Registry.CurrentUser.CreateSubKey(Utils.REG_DDT_PATH).SetValue(Utils.REG_KEY_TEMPPATH, temp);
            UpToHandOff(manager, "UpdateJobFilePath");
            DeviceListMgr devices = DeviceListMgr.GetDeviceListMgrInstance();
            devices.ResetBurnOrCopyCountList();
            devices.BurnOrCopyCountList[4] = 3;
            devices.BurnOrCopyCountList[5] = 2;
            devices.BurnOrCopyCountList[3] = 2;
            manager.GetType().GetProperty("BurnOrCopyCountList").SetValue(manager, devices.BurnOrCopyCountList);
            MultipleCopyJob job = new MultipleCopyJob { SourceDriver = "D", TargetDriverList = new List<string> { "E", "F", "D" } };

            UpToHandOff(manager, "DoCopyJobs", job);
            job.GiFilePath = (string)Get(manager, "DiscToGIFilePath");
            job.JobFilePath = (string)Get(manager, "CopyDiscToGiJobFilePath");
            Assert.Equal(new[] { 3, 2, 2 }, job.BurnOrCopyCountList);
            Assert.Equal(temp, Path.GetDirectoryName(job.GiFilePath));
            XmlDocument toImage = new XmlDocument();
            toImage.Load(job.JobFilePath);
            Assert.Equal("copy", toImage.DocumentElement["type"].InnerText);
            Assert.Equal("1", toImage.DocumentElement["disctogi"].InnerText);
            Assert.Equal(job.GiFilePath, toImage.DocumentElement["source"].InnerText);
            Assert.Equal("D", toImage.DocumentElement["path"].InnerText);
            toImage.DocumentElement["discformat"].InnerText = "2";
            toImage.DocumentElement["disctype"].InnerText = "7";
            toImage.Save(job.JobFilePath);

            UpToHandOff(manager, "DoCopytoDisc", job);
            Assert.False(File.Exists(job.JobFilePath));
            XmlElement sent = Sent("copy_E");
            Assert.Equal("0", sent["disctogi"].InnerText);
            Assert.Equal(job.GiFilePath, sent["source"].InnerText);
            Assert.Equal("2", sent["discformat"].InnerText);
            Assert.Equal("7", sent["disctype"].InnerText);
            Assert.Equal("3", sent["burnnumber"].InnerText);
            Assert.Equal("D", sent["sourcedrive"].InnerText);
        }

        // OptionsWindow's Apply saves the temp folder and each drive's file system through DlgConfig:
        // a disc copy's image goes to that folder, and ClassicQuaneMex's file-name limit follows E's
        // file system (ISO level 2: 212 characters).
        [Fact]
        public void OptionsReachTheImageFolderAndTheFileNameLimit()
        {
            string chosen = Path.Combine(temp, "chosen");
            DlgConfig config = new DlgConfig(false);
            config.tempPath = chosen;
            // DriveEntry's constructor reads OptionsWindow's "Max" (a WPF window, which Mono can't
            // load): the entry is made bare, with Max speeds, as SaveRecordSettings reads it.
            DriveEntry drive = (DriveEntry)FormatterServices.GetUninitializedObject(typeof(DriveEntry));
            drive.DriveIndex = 4;
            drive.FileSystemIndex = 2;
            config.SaveRecordSettings(drive);
            config.Save();

            object manager = Manager();
            UpToHandOff(manager, "DoCopyJobs", new MultipleCopyJob { SourceDriver = "D", TargetDriverList = new List<string> { "E" } });
            Assert.Equal(chosen, Path.GetDirectoryName((string)Get(manager, "DiscToGIFilePath")));
            Assert.Equal(212, typeof(QuaneMex.DataSourceFactory.FileListDataMgr).Assembly.GetType("QuaneMex.DataSourceFactory.Util", true)
                .GetMethod("GetFileNameMaxLength").Invoke(null, new object[] { "E:" }));
        }

        // UpdateDeviceState: the drive windows report drive * 100 + target * 10 + source; 0 offers
        // nothing, 1 is busy. The source's drive leads the two targets shown; the rest are "More".
        [Fact]
        public void DriveReportsBuildTheSourceAndTargetLists()
        {
            DeviceListMgr devices = DeviceListMgr.GetDeviceListMgrInstance();
            foreach (int report in new[] { 320, 422, 520, 620 })
            {
                string drive = char.ConvertFromUtf32('A' + report / 100);
                devices.UpdateTargetDriverList(drive, report % 100 / 10);
                devices.UpdateSourceDriverList(drive, report % 10);
            }
            devices.UpdateTargetDriver(devices.SourceDrivers.Single());
            Assert.Equal("{E}", devices.SourceDrivers.ToString());
            Assert.Equal(MultiMode.MULTIPLE_BURN, devices.SourceDrivers[0].OperationMode);
            Assert.True(devices.canShowInMultiTask(devices.SourceDrivers[0]));
            Assert.Equal("{E}{D}", devices.TargetDrivers.ToString());
            Assert.Equal("{F}{G}", devices.OtherTargetDrivers.ToString());

            devices.UpdateTargetDriverList("D", 1);
            devices.UpdateSourceDriverList("E", 1);
            Assert.Equal("{E}{F}", devices.TargetDrivers.ToString());
            Assert.Equal("{G}", devices.OtherTargetDrivers.ToString());
            Assert.Empty(devices.SourceDrivers);
            foreach (string drive in new[] { "E", "F", "G" })
            {
                devices.UpdateTargetDriverList(drive, 0);
            }
        }
    }
}
