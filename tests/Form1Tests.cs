/*
 * Tests a Windows Forms client end to end by writing delivery requests and job files into a folder
 * under /tmp, starting the form, and pumping its message loop until the window text or the
 * appended logs show the expected effect. The constructor records the lengths of the lamp and
 * service logs, so Lamps and Service return only lines written after that point. Start must run
 * before Window, Pump or Dispose touch the form. Request builds the XML that the polled service
 * returns, and Dispose reaches private fields by reflection to stop the polling.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WindowsClient.Tests
{
    /// <summary>
    /// Drives Form1 as Program does, against the stand-ins that stubs/run starts: the service's
    /// input is written to its folder, and the controller's log tells which lamp commands came.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// The trailing slash matters, because every path below is built by plain string
        /// concatenation.
        /// </summary>
        private const string Stubs = "/tmp/windowsclient/";
        private const string RequestFile = Stubs + "service/request.xml";
        /// <summary>
        /// These are byte offsets into the logs taken at construction. xUnit makes a new instance
        /// for each test, so each test reads only the lines written during its own run.
        /// </summary>
        private readonly long lampsStart;
        private readonly long serviceStart;
        /// <summary>
        /// This is null until Start runs. Dispose reads fields from it and disposes it, so every
        /// test calls Start.
        /// </summary>
        private Form1 form;

        public Form1Tests()
        {
            // Clears the request and any pending job files so nothing carries over into this test.
            // File.Delete does not throw when the file is absent.
            File.Delete(RequestFile);
            foreach (string job in Directory.GetFiles(Stubs + "service/jobs"))
                File.Delete(job);
            lampsStart = new FileInfo(Stubs + "lamps.log").Length;
            serviceStart = new FileInfo(Stubs + "service.log").Length;
        }

        [Fact]
        public void StartShowsConnectingAndPollsTheServiceWithDevID()
        {
            Start();
            Assert.StartsWith("Connecting to service....", Window());
            // Pump returns false after 15 seconds, so a missed condition fails the assert instead
            // of hanging the run.
            Assert.True(Pump(() => Service().Contains("?devID=" + ConfigurationManager.AppSettings["DevID"] + "&M=GetJob")));
            Assert.True(Pump(() => Window().Contains("No requests to delivery")));
        }

        [Fact]
        public void NewRequestLightsTheItemsAtDash()
        {
            Request("-", "-", "+");
            Start();
            Assert.True(Pump(() => Lamps().Length > 0));
            // The items at (0,0) and (2,3) have status "-" and are lit. The third item has "+" and
            // does not appear, so lamp 72 stays dark.
            Assert.Equal(new[] { "on{61,84}" }, Lamps());
        }

        [Fact]
        public void StatusChangesRelightAndAnEmptyAnswerClosesTheRequest()
        {
            Request("-", "-");
            Start();
            Assert.True(Pump(() => Lamps().Length == 1));
            Request("+", "-");
            Assert.True(Pump(() => Lamps().Length == 2));
            File.Delete(RequestFile);
            Assert.True(Pump(() => Window().Contains("Close request") && Window().EndsWith("No requests to delivery" + Environment.NewLine)));
            // Trace of the three commands: with both items at "-" it sends on{61,84}. Once the
            // first item turns "+", only lamp 84 is left. Deleting the request gives off{}.
            Assert.Equal(new[] { "on{61,84}", "on{84}", "off{}" }, Lamps());
        }

        [Fact]
        public void TestJobLightsItsLampUntilTheFifthTick()
        {
            string job = Stubs + "service/jobs/" + Guid.NewGuid();
            File.WriteAllText(job, "Test{2_3};");
            Start();
            Assert.True(Pump(() => Lamps().Length == 2));
            Assert.Equal(new[] { "on{84}", "off{}" }, Lamps());
            Assert.False(File.Exists(job));
            Assert.Contains("&M=SetCompleateCommand&rid=" + Path.GetFileName(job), Service());
            // Takes the window text between the on{84} write and the "Disable 'Test'" line.
            // Splitting on a separator gives one more piece than there are matches, so the -1
            // leaves the count of poll messages. A count of 5 means the lamp went off on the fifth
            // tick.
            string ticks = Window().Split(new[] { "Write command: on{84}" }, StringSplitOptions.None)[1].Split(new[] { "Disable 'Test'" }, StringSplitOptions.None)[0];
            Assert.Equal(5, ticks.Split(new[] { "Getting new data in service" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ADeliveryDuringTheTestCountdownKeepsItsLamps()
        {
            File.WriteAllText(Stubs + "service/jobs/1", "Test{2_3};");
            Start();
            Assert.True(Pump(() => Lamps().Length == 1));
            Request("-", "-");
            // A length above 6 means at least six "Change status" messages, which covers enough
            // rounds for the countdown to have run out. The lamp list still shows no off{}.
            Assert.True(Pump(() => Window().Split(new[] { "Change status" }, StringSplitOptions.None).Length > 6));
            Assert.Equal(new[] { "on{84}", "on{61,84}" }, Lamps());
        }

        [Fact]
        public void ServiceCommandsAreRejectedWhenBadOrDuringADelivery()
        {
            File.WriteAllText(Stubs + "service/jobs/1", "Lamps");
            File.WriteAllText(Stubs + "service/jobs/2", "Test{23};");
            Start();
            Assert.True(Pump(() => Window().Contains("Test command is bad: 23")));
            Assert.Contains("Bad server command: Lamps", Window());
            Request("-", "-");
            Assert.True(Pump(() => Lamps().Length == 1));
            File.WriteAllText(Stubs + "service/jobs/3", "Test{2_3};");
            Assert.True(Pump(() => Window().Contains("No run 'Test' command becouse status is: delivery")));
            Assert.Equal(new[] { "on{61,84}" }, Lamps());
            Assert.Empty(Directory.GetFiles(Stubs + "service/jobs"));
        }

        [Fact]
        public void SameLampSetIsNotSentAgainUntilTheLampsChange()
        {
            Request("-", "-");
            Start();
            // More than three pieces means at least three rounds with unchanged statuses, yet the
            // final assert shows only one on{61,84} before off{}.
            Assert.True(Pump(() => Window().Split(new[] { "Change status" }, StringSplitOptions.None).Length > 3));
            File.Delete(RequestFile);
            Assert.True(Pump(() => Lamps().Length == 2));
            Request("-", "-");
            Assert.True(Pump(() => Lamps().Length == 3));
            Assert.Equal(new[] { "on{61,84}", "off{}", "on{61,84}" }, Lamps());
        }

        [Fact]
        public void FailuresAreShownAloneAndPollingGoesOn()
        {
            File.WriteAllText(RequestFile, "<DeliveryRequest>");
            Start();
            Assert.True(Pump(() => Window().StartsWith("System.Xml.XmlException")));
            Request("-", "-");
            Assert.True(Pump(() => Lamps().Length == 1));
            // The stand-in answers an error to a status poll while its request does not parse.
            File.WriteAllText(RequestFile, "<DeliveryRequest>");
            Assert.True(Pump(() => Window().StartsWith("Get delivery information from server ERROR: System.Net.WebException")));
            Request("-", "-");
            Assert.True(Pump(() => Window().Contains("Change status")));
        }

        [Fact]
        public void PortFailuresAreOnlyLogged()
        {
            // Moving the lamps entry aside while the form starts makes opening the port fail. The
            // finally block restores it even if Start throws, so later tests still find it.
            File.Move(Stubs + "lamps", Stubs + "lamps.away");
            try
            {
                Start();
            }
            finally
            {
                File.Move(Stubs + "lamps.away", Stubs + "lamps");
            }
            Assert.Contains("Error open com port: ", Window());
            Request("-", "-");
            // With the port never opened, the lamp write surfaces in the window as an
            // InvalidOperationException, and the next assert shows that polling continues.
            Assert.True(Pump(() => Window().StartsWith("System.InvalidOperationException")));
            Assert.True(Pump(() => Window().Contains("Change status")));
        }

        [Fact]
        public void WindowStartsAfreshPast3500Characters()
        {
            Start();
            int before = 0;
            int now = 0;
            // On each pump the lambda keeps the previous and current window lengths. It ends when
            // the length drops, which means the window was cleared, and at that point before holds
            // the length just before the clear.
            Assert.True(Pump(() =>
            {
                before = now;
                now = Window().Length;
                return now < before;
            }));
            Assert.InRange(before, 3400, 3500);
        }

        private void Start()
        {
            // Gives the test thread a Windows Forms synchronization context. The
            // BackgroundWorker's completion events are then posted back to this thread and run
            // inside Application.DoEvents in Pump.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new Form1();
            form.Show();
        }

        /// <summary>
        /// Runs the form's timer and worker, as Application.Run would, until done or 15 seconds.
        /// </summary>
        private bool Pump(Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                if (DateTime.Now > until)
                    return false;
                Application.DoEvents();
                // The short sleep keeps the wait loop from spinning at full CPU between message
                // batches.
                Thread.Sleep(10);
            }
            return true;
        }

        private string Window()
        {
            // Assumes the form's first control is the text box that shows the log.
            return form.Controls[0].Text;
        }

        // Row 0 cell 0 (lamp 61), row 2 cell 3 (lamp 84) and row 1 cell 1 (lamp 72) with these statuses.
        private void Request(params string[] statuses)
        {
            // Each entry is a (row, cell) pair, indexed by the item's position in statuses.
            int[,] places = { { 0, 0 }, { 2, 3 }, { 1, 1 } };
            string xml = "";
            // Each RowID is a Guid built from the item's index, so item 0 gets
            // 00000001-0000-0000-0000-000000000000. Repeated calls therefore describe the same
            // items with new statuses.
            for (int i = 0; i < statuses.Length; i++)
                xml += "<DeliveryData><RowID>" + new Guid(i + 1, 0, 0, new byte[8]) + "</RowID><Row>" + places[i, 0] + "</Row><Cell>"
                    + places[i, 1] + "</Cell><Count>1</Count><Status>" + statuses[i] + "</Status></DeliveryData>";
            // Overwrites the whole request. Calling this with no statuses writes an empty
            // DeliveryRequest.
            File.WriteAllText(RequestFile, "<DeliveryRequest>" + xml + "</DeliveryRequest>");
        }

        private string[] Lamps()
        {
            // Keeps only the first space-separated word of each log line, which is the command,
            // and drops blank lines.
            return Since(Stubs + "lamps.log", lampsStart).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(' ')[0]).ToArray();
        }

        private string Service()
        {
            return Since(Stubs + "service.log", serviceStart);
        }

        private static string Since(string log, long start)
        {
            // FileShare.ReadWrite allows reading while another process still holds the log open
            // for writing.
            using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private T Field<T>(string name)
        {
            // Reads a private instance field by name. If the name does not match a field, GetField
            // returns null and this throws.
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// The program stops its timer and closes its port only when its process ends; a test does
        /// so itself, so that no form of an earlier test polls on. The timer is stopped once the
        /// worker has completed, as completing starts it again.
        /// </summary>
        public void Dispose()
        {
            // The result of Pump is ignored here, so after 15 seconds the teardown goes on even if
            // the worker is still busy.
            Pump(() => !Field<BackgroundWorker>("bw").IsBusy);
            Field<System.Windows.Forms.Timer>("requestTimer").Stop();
            Field<SerialPort>("com").Close();
            form.Dispose();
        }
    }
}
