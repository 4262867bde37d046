using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using QuaneMex.DataSourceFactory;
using Welrano.ManagedStorage;
using Xunit;

namespace QuaneMex.Tests
{
    // ClassicQuaneMex (012) through the plain classes MainWindow's handlers call. Its file-list
    // items (FileSystemInfoItem and subclasses) hold WPF types, which Mono can't load, so the list
    // file is laid out here as FileListDataMgr saves it. These tests change process-wide settings
    // (the app-data folder, StorageDrivesRoot), so they run alone.
    [CollectionDefinition("ClassicQuaneMex", DisableParallelization = true)]
    public class ClassicQuaneMexCollection
    {
    }

    [Collection("ClassicQuaneMex")]
    public class ClassicQuaneMexTests : IDisposable
    {
        private const string Messager = "ClassicQuaneMex.DataSourceFactory.CommandBurnerMessager";
        private const string DeviceManager = "QuaneMex.DataSourceFactory.DeviceManager";
        private readonly string temp = Path.Combine(Path.GetTempPath(), "classic-" + Guid.NewGuid().ToString("N"));
        private readonly string appData;
        private readonly string xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public ClassicQuaneMexTests()
        {
            // Util.GetAppDataPath is LocalApplicationData\Valletra\QuaneMex; Mono takes LocalApplicationData from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            Environment.SetEnvironmentVariable("StorageDrivesRoot", Path.Combine(temp, "drives"));
            appData = Path.Combine(temp, "Valletra", "QuaneMex");
        }

        // The app's classes are internal, and Mono can't read the app's WPF ThemeInfo attribute when
        // it checks InternalsVisibleTo (it aborts), so they are called by reflection, as written.
        private static object Call(string type, string method, params object[] args)
        {
            MethodInfo call = typeof(FileListDataMgr).Assembly.GetType(type, true).GetMethod(method);
            try
            {
                return call.Invoke(call.IsStatic ? null : Activator.CreateInstance(call.DeclaringType, true), args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdgDataHome);
            Environment.SetEnvironmentVariable("StorageDrivesRoot", null);
            if (Directory.Exists(temp))
                Directory.Delete(temp, true);
        }

        // Burn_Click: the list saved for drive E (found through FileListDataMgr's jobfile.xml index)
        // goes to CommandBurnerMessager, whose JobGenerator writes the job file with a copy of the
        // list. The hand-off to the burner (user32 FindWindow, or starting QuaneMex.exe) can't run
        // here; the job ends at the written file.
        [Fact]
        public void BurnWritesTheJobFileWithACopyOfTheDrivesList()
        {
            // JobGenerator lower-cases the list's path for its copy (no matter on Windows); Mono's
            // MONO_IOMAP doesn't map the case of folders, so the list sits on a lower-case path here.
            string jobData = Path.Combine(appData, "jobdata");
            string list = Path.Combine(temp, "rock & roll", "e20260101120000.xml");
            Directory.CreateDirectory(jobData);
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            File.WriteAllText(list, "<FileList><Volume><File><DisplayName>a.txt</DisplayName><SourcePath>/data/a.txt</SourcePath></File>" +
                "<SourcePath /><DisplayName xml:space=\"preserve\">June 1</DisplayName></Volume></FileList>");
            new XElement("Root", new XElement("DriverPath", new XElement("Name", "E"), new XElement("SourcePath", list),
                new XElement("Operation", "Add"), new XElement("AddedFileExistsChecked", "Yes"))).Save(Path.Combine(jobData, "jobfile.xml"));

            // FileListDataMgr reads the index once, when it is first asked for.
            string xmlFile = FileListDataMgr.GetFileListDataMgrInstance().GetFileListXmlNameAsDirverPath("E");
            Assert.Equal(list, xmlFile);
            Assert.Null(FileListDataMgr.GetFileListDataMgrInstance().GetFileListXmlNameAsDirverPath("F"));
            Assert.IsNotType<ArgumentException>(Record.Exception(() => Call(Messager, "SendNormalBurnCommand", "E", 3, xmlFile)));

            XElement job = XElement.Load(Assert.Single(Directory.GetFiles(appData, "burn_*.xml")));
            string backup = list.Replace(".xml", "_backup.xml");
            Assert.Equal("MultipleBurnerJob", job.Name.LocalName);
            Assert.Equal(new[] { "burn", "0", backup, "15", "3", "", "" },
                new[] { "type", "disctogi", "source", "disctype", "burnnumber", "password", "volumnlabel" }.Select(n => (string)job.Element(n)));
            Assert.Equal(File.ReadAllText(list), File.ReadAllText(backup));
        }

        // JobGenerator takes only an .xml list (it names the copy after it): anything else is refused.
        [Fact]
        public void BurnRefusesAListThatIsNotXml()
        {
            string list = Path.Combine(temp, "E.lst");
            Directory.CreateDirectory(temp);
            File.WriteAllText(list, "<FileList />");

            Assert.Throws<ArgumentException>(() => Call(Messager, "SendNormalBurnCommand", "E", 1, list));
            Assert.Equal(new[] { list }, Directory.GetFiles(temp));
        }

        // Eject_Click: DeviceManager.trayConrol opens a closed tray (the drive is then not ready)
        // and closes an open one; a drive index with no drive gives the Open error.
        [Fact]
        public void EjectOpensThenClosesTheTray()
        {
            string drive = Path.Combine(temp, "drives", "drive1");
            Directory.CreateDirectory(drive);
            File.WriteAllText(Path.Combine(drive, "drive.txt"), "letter=E\nvendor=VIRTUAL\nmedia=0x80\ncapacity=4700000000\n");
            Device dev = new Device();

            Assert.Equal(StorageError.None, Call(DeviceManager, "trayConrol", 0u));
            dev.Open(1, string.Empty);
            Assert.Equal(Device.TrayStatusOpen, dev.DeviceTrayStatus);
            Assert.Equal(Device.State.NotReady, dev.DeviceState);
            Assert.Equal(StorageError.DeviceNotReady, new Volume(dev).Open(null, IntPtr.Zero));
            Assert.Equal(StorageError.None, Call(DeviceManager, "trayConrol", 0u));
            Assert.Equal(Device.TrayStatusClosed, dev.DeviceTrayStatus);
            Assert.Equal(Device.State.Ready, dev.DeviceState);
            Assert.Equal(StorageError.InvalidIndex, Call(DeviceManager, "trayConrol", 1u));
        }

        // The window title's media name: one exact kind, else "Unknown".
        [Theory]
        [InlineData(0x4000UL, "BD-R")]
        [InlineData(0x4080UL, "Unknown")]
        public void MediaTypeNames(ulong mediaType, string name)
        {
            Assert.Equal(name, Call("QuaneMex.DataSourceFactory.DeviceUtil", "GetStringFromMediaType", mediaType));
        }

        // FileBurnList_NameChanged strips what a file name can't hold as the user types.
        [Theory]
        [InlineData("Disc/One", "DiscOne")]
        public void RenameDropsBadCharacters(string typed, string kept)
        {
            Assert.Equal(kept, Call("QuaneMex.DataSourceFactory.Util", "TrimBadFileNameChars", typed));
        }
    }
}
