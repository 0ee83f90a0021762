/*
 * Polls a web service on a timer and drives lamps on a serial-port controller from the answers.
 * Each timer tick starts one BackgroundWorker run. The run fetches server jobs and then, depending
 * on the form's Status mode, either new delivery rows or status updates for them. Its outcome
 * comes back as a DataArgumnets, and bw_RunWorkerCompleted acts on it on the UI thread. Delivery
 * rows live in the shared Program.DeliveryData list, which the worker fills and the completion
 * handler updates. Lamp commands are text such as "on{61,72}" or "off{}" written to the port, and
 * every step is logged to the on-screen label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WindowsClient
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Fires every "interval" milliseconds from the app settings and starts one worker run per
        /// tick.
        /// </summary>
        private Timer requestTimer = new Timer();
       
        private int interval = 0;
        /// <summary>
        /// Polling mode handed to each worker run: "disable" asks the server for new delivery
        /// requests, and "delivery" asks for status updates on the current rows.
        /// </summary>
        private string Status = "disable";
        /// <summary>
        /// Serial link to the lamp controller; if opening fails in the constructor, later writes
        /// throw and are logged by their callers.
        /// </summary>
        private SerialPort com;
        /// <summary>
        /// Last command sent to the controller, so OnLampDelivery can skip resending an identical
        /// lamp set.
        /// </summary>
        private string oldCommand="";
        
        /// <summary>
        /// Single worker reused for every poll; a tick that comes while it is still running only
        /// logs "thread is busy".
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();
        private Label WindowText;
        /// <summary>
        /// -1 means no test lamps are lit. From 1 it grows by 6 on each tick that starts the
        /// worker. After 1→7→13→19→25→31, the fifth such tick turns every lamp off.
        /// A new delivery sets it back to -1, as its lamps replace the test lamps.
        /// </summary>
        private int TestCounter = -1;

        public Form1()
        {
            InitializeComponent();
            requestTimer.Interval = int.Parse(System.Configuration.ConfigurationManager.AppSettings["interval"]);
            this.Text = this.Text + " [" + System.Diagnostics.Process.GetCurrentProcess().ProcessName + "]";
            this.AutoScroll = true;
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            requestTimer.Tick += new EventHandler(requestTimer_Tick);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            try
            {
                com = new SerialPort();
                com.PortName = System.Configuration.ConfigurationManager.AppSettings["PortName"];
                com.ReadTimeout = 10000;
                // With NewLine set to "%", every com.WriteLine ends the command with "%"; replies
                // are read separately, up to ">>".
                com.NewLine = "%";
                com.Open();
            }
            catch (Exception ex)
            {
                // A port failure does not stop the form: polling still starts, and each later lamp
                // write fails and is logged.
                WriteLine("Error open com port: " + ex.ToString(), false);
            }
        }
        //Для проведения тестов. Команда приходит с сервера: Test{0_0};
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread for each job CommandText the worker reports. The text is split
            // at '{', so "Test{0_0};" gives the command "Test" and the argument "0_0};". Any other
            // command word is logged and then ignored.
            WriteLine("Have new server command: " + e.UserState.ToString(), false);
            string[] p = e.UserState.ToString().Split('{');
            if (p.Length < 2)
            {
                WriteLine("Bad server command: " + e.UserState.ToString(), false);
                return;
            }
            string command = p[0];
            switch (command)
            {
                case "Test":
                    ManageTestCommand(p[1]);
                    break;
            }
        }

        private void ManageTestCommand(string Data)
        {
            // Test lamps are refused while deliveries are shown, so they do not overwrite the
            // delivery lamp set.
            if (Status == "delivery" || Status=="ChangeStatus")
            {
                WriteLine("No run 'Test' command becouse status is: "+Status, false);
                return;
            }
            string WriteData="on{";
            // Strips the trailing "};", so "0_0};" becomes "0_0", which then splits into a row and
            // a cell.
            string data = Data.Replace("};","");
            string[] p=data.Split('_');
            if (p.Length < 2)
            {
                WriteLine("Test command is bad: "+data, false);
                return;
            }
            int row = int.Parse(p[0])+1;
            int cell = int.Parse(p[1])+1;
            int lamp = -1;

            row = row * 10;
            // The lamp number is (row+1)*10 + (cell+1) + 50, the same mapping OnLampDelivery uses;
            // row 0 and cell 0 give 10+1+50 = 61, which is sent as "on{61}".
            lamp = row + cell+50;
            WriteData = WriteData + lamp+ "}";
            WriteLine("Change 'Test' command: "+WriteData, false);
            try
            {
                com.WriteLine(WriteData);
                WriteLine("Write command: "+WriteData, false);
                // ReadTo blocks until the controller's ">>" marker arrives or the 10-second
                // ReadTimeout passes; a timeout throws into the catch below.
                WriteLine("Controller responce: "+com.ReadTo(">>"), false);
                // Only a completed write and reply arms the countdown that turns the test lamps
                // off a few ticks later.
                TestCounter = 1;
            }
            catch(Exception ex)
            {
                WriteLine("Test command error: "+ex.ToString(), true);
            }

        }

        void ComRTimer_Tick(object sender, EventArgs e)
        {
        }

        void comlistenerThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WriteLine(e.UserState.ToString(), false);
        }

        void requestTimer_Tick(object sender, EventArgs e)
        {
            if (bw.IsBusy)
                WriteLine("thread is busy", false);
            else
            {
                
                // The current Status is handed to the worker as its argument, so the run works on
                // one fixed mode.
                bw.RunWorkerAsync(Status);
                WriteLine("Getting new data in service " + DateTime.Now.ToString(), false);
                if (TestCounter >= 1)
                {
                    TestCounter = TestCounter+6;
                    if (TestCounter > 30)
                    {
                        TestCounter = -1;
                        WriteLine("Disable 'Test' command lamps ", false);
                        OffAllLamps();
                    }
                }
            }
        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DataArgumnets data = (DataArgumnets)e.Result;
            // Stopped first so that no tick fires while this result is being applied.
            requestTimer.Stop();
            if (data.Status == "ErrorLogin")
            {
                WriteLine("Error login " + DateTime.Now.ToString(), false);
            }
            if (data.Status == "delivery")
            {
                WriteLine("Have new delivery, on lamps", false);
                Status = "delivery";
                // The delivery lamp set replaces any test lamps, so the test countdown is
                // cancelled.
                TestCounter = -1;
                OnLampDelivery();
                requestTimer.Start();
            }
            if (data.Status == "CloseRequest")
            {
                WriteLine("Close request, disable lamps", false);
                // Clearing the shared list and going back to "disable" makes the next run ask the
                // server for new delivery requests.
                Program.DeliveryData.Clear();
                Status = "disable";
                OffAllLamps();
                requestTimer.Start();
            }
            if (data.Status == "ConnectionError")
            {
                WriteLine(data.Data.ToString(),true);
                requestTimer.Start();
            }
            if (data.Status == "ChangeStatus")
            {
                WriteLine("Change status", false);
                Status = "delivery";
                // Payload built by bw_DoWork for "ChangeStatus", with one entry for each row the
                // server reported.
                DeliveryDataInformation[] ItemsByCloseLamp = (DeliveryDataInformation[])data.Data ;
                DeliveryData ddElement = null;
                foreach (DeliveryDataInformation ddi in ItemsByCloseLamp)
                {
                    // Each reported row is looked up by RowID in the shared list, and its Status
                    // is copied over when it differs; rows whose status is no longer "-" drop out
                    // of the next lamp command.
                    ddElement = Program.DeliveryData.Where(x => x.RowID == ddi.RowID).First();
                    if (ddElement.Status == ddi.Status)
                    {
                        continue;
                    }
                    else
                    {
                        Program.DeliveryData.Where(x => x.RowID == ddi.RowID).First().Status = ddi.Status;
                        ddElement = null;
                    }    
                }
                
                // Recomputes the lit set; if the result matches oldCommand, nothing is sent.
                OnLampDelivery();
                requestTimer.Start();

            }
            if (data.Status == "disable")
            {
                WriteLine("No requests to delivery", false);
                requestTimer.Start();
            }
        }

        /// <summary>
        /// Runs off the UI thread. Each run first fetches pending jobs with M=GetJob. For each Job
        /// element it reports the CommandText to the UI and confirms it with M=SetCompleateCommand
        /// and the job's RowID. It then makes the request for the current mode. Outcomes are
        /// returned as a DataArgumnets in e.Result, and any exception becomes "ConnectionError"
        /// carrying its text.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                string status = e.Argument.ToString();
                string devID = System.Configuration.ConfigurationManager.AppSettings["DevID"];
                string data = string.Empty;
                // Every request goes to the configured Host with this device's DevID and an M
                // query parameter that names the operation.
                string CommonUrl = System.Configuration.ConfigurationManager.AppSettings["Host"] + "?devID=" + devID;
                bool HaveError = false;
                data = GetDataInServer(CommonUrl + "&M=GetJob", ref HaveError);
                if (HaveError)
                {
                    e.Result = new DataArgumnets() { Data = "Connection ERROR: " + data, Status = "ConnectionError" };
                    return;
                }
                
                // An empty body means there are no jobs; otherwise a root element with Job
                // children is expected.
                if (data.Length > 0)
                {
                    XElement JobData = XElement.Parse( data );
                    foreach (var j in JobData.Elements("Job"))
                    {
                        // ReportProgress posts the command to bw_ProgressChanged on the UI thread;
                        // the confirmation below is sent without waiting for that handler to run.
                        bw.ReportProgress(0, j.Element("CommandText").Value);
                        data = GetDataInServer(CommonUrl + "&M=SetCompleateCommand&rid=" + j.Element("RowID").Value, ref HaveError);
                        if (HaveError)
                        {
                            e.Result = new DataArgumnets() { Data = "Send report from command ERROR: " + data, Status = "ConnectionError" };
                            return;
                        }
                    }
                }
                // In "disable" mode an empty answer means there are no delivery requests.
                // Otherwise each DeliveryData element goes into the shared list, and the result
                // "delivery" switches the form to tracking mode.
                if (status == "disable")
                {
                    data = GetDataInServer(CommonUrl + "&M=GetDeliveryRequests", ref HaveError);
                    if (HaveError)
                    {
                        e.Result = new DataArgumnets() { Data = "Get delivery data from server ERROR: " + data, Status = "ConnectionError" };
                    }
                    else
                    {
                        if(data.Length == 0)
                        {
                            e.Result = new DataArgumnets() { Status = "disable" };
                            return;
                        }
                        if (data.Length == 0)
                        {
                            e.Result = new DataArgumnets() { Status = "disable" };
                            return;
                        }
                        XElement DeliveryDatXE = XElement.Parse(data);
                        // Cleared on the worker thread before refilling, so the list holds only
                        // the latest request's rows.
                        Program.DeliveryData.Clear();
                        foreach (var dd in DeliveryDatXE.Elements("DeliveryData"))
                        {
                            Program.DeliveryData.Add(new DeliveryData() { 
                                Cell=int.Parse(dd.Element("Cell").Value),
                                Count=int.Parse(dd.Element("Count").Value),
                                Row=int.Parse(dd.Element("Row").Value),
                                RowID=new Guid(dd.Element("RowID").Value),
                                Status = dd.Element("Status").Value
                            });
                        }
                        status = "delivery";
                        e.Result = new DataArgumnets( ) { Status = "delivery" };
                        return;
                    }
                }
                // In "delivery" mode, an empty answer or one with no child elements means the
                // request is closed. Otherwise every child element becomes a status update, passed
                // back as "ChangeStatus".
                if (status == "delivery")
                {
                    data = GetDataInServer(CommonUrl + "&M=GetDeliveryInformation", ref HaveError);
                    if (HaveError)
                    {
                        e.Result = new DataArgumnets() { Data = "Get delivery information from server ERROR: " + data, Status = "ConnectionError" };
                    }
                    else
                    {
                        if (data == null)
                        {
                            e.Result = new DataArgumnets() { Status = "ErrorLogin" };
                            return;
                        }
                        if (data.Length == 0)
                        {
                            e.Result = new DataArgumnets() { Status = "CloseRequest" };
                            return;
                        }
                        else
                        {
                            List<DeliveryDataInformation> ddi = new List<DeliveryDataInformation>();
                            XElement DeliveryDataXIMFO = XElement.Parse(data);
                            foreach (var infElement in DeliveryDataXIMFO.Elements())
                            {
                                ddi.Add(new DeliveryDataInformation() { 
                                    RowID=new Guid(infElement.Element("RowID").Value),
                                    Status = infElement.Element("Status").Value
                                });
                            }
                            if (ddi.Count == 0)
                            {
                                e.Result = new DataArgumnets() { Status = "CloseRequest" };
                                
                            }
                            else
                            {
                                
                                e.Result = new DataArgumnets() { Data = ddi.ToArray(), Status = "ChangeStatus" };
                                return;
                            }
                            
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Parse errors, format errors and missing elements also land here, so the UI
                // handles them like a failed connection.
                e.Result = new DataArgumnets() { Data=ex.ToString(),Status="ConnectionError"  };
            }
            
        }
        /// <summary>
        /// Builds one "on{...}" command listing the lamp of every shared row whose Status is "-",
        /// using lamp = (Row+1)*10 + (Cell+1) + 50. Rows (0,0) and (1,1) give "on{61,72,}", and the
        /// Replace drops the trailing comma to leave "on{61,72}"; with no matching rows the command
        /// is "on{}". The command is sent only when it differs from oldCommand.
        /// </summary>
        private void OnLampDelivery()
        {
            List<DeliveryData> itemsLampsOnConfirm;

            itemsLampsOnConfirm = Program.DeliveryData.Where(x => x.Status == "-").ToList();
            string command = "on{";
            int lamp = -1;
            int row = 0;
            int cell=0;
            foreach (DeliveryData dd in itemsLampsOnConfirm)
            {
                row = dd.Row + 1;
                cell = dd.Cell + 1;
                row = row * 10;
                lamp = row + cell+50;
                command = command + lamp.ToString() + ",";
            }
            command = command + "}";
            command = command.Replace(",}", "}");
            if (oldCommand == command)
            {
                return;
            }
            oldCommand = command;
            try
            {
                com.WriteLine(command);
                WriteLine("Write command: "+command, false);
                WriteLine("Controller responce: "+com.ReadTo(">>"),false);
            }
            catch (Exception ex)
            {
                WriteLine(ex.ToString(), true);
            }
        }
        /// <summary>
        /// Performs one GET, accepting gzip, and returns the whole body. On any failure it sets
        /// HaveError and returns the exception text instead, which callers wrap into a
        /// "ConnectionError" message.
        /// </summary>
        public string GetDataInServer(string url,ref bool HaveError)
        {
            string data = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.AutomaticDecompression = DecompressionMethods.GZip;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    using (System.IO.Stream stream = resp.GetResponseStream())
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(stream))
                        {
                            data = sr.ReadToEnd();
                        }
                    }
                }
                HaveError = false;
                return data;
            }
            catch (Exception ex)
            {
                HaveError = true;
                return ex.ToString();
            }
            
        }
        /// <summary>
        /// Appends "0" to 5+rowindex and parses the result back, giving (5+rowindex)*10; rowindex 1
        /// gives "60", that is, 60.
        /// </summary>
        private int GetrowPosition(int rowindex)
        {
            string result = (5+rowindex).ToString()+"0";
            return int.Parse(result);
        }
        /// <summary>
        /// Sends "off{}" and records it as oldCommand, so the next OnLampDelivery call always
        /// differs and resends its lamp set, even one identical to the set shown before.
        /// </summary>
        private void OffAllLamps()
        {
            oldCommand = "off{}";
            try
            {
                com.WriteLine("off{}");
                WriteLine("Write command: off{}", false);
            }
            catch (Exception ex)
            {
                WriteLine(ex.ToString(),true);
            }
        }

        /// <summary>
        /// Polling starts only once the form loads, and the first worker run comes one interval
        /// later.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            WriteLine("Connecting to service....",false);
            try
            {
                WriteLine("Start request timer",false);
                requestTimer.Start();
            }
            catch (Exception ex)
            {
                WriteLine(ex.ToString(), true);
                requestTimer.Start();
            }

        }
        /// <summary>
        /// Appends the text as a new line to the on-screen log, clearing the log first when the
        /// total would exceed 3,500 characters. With addnewtext true, the log is replaced by this
        /// one line, which is how errors are shown.
        /// </summary>
        public void WriteLine(string text,bool addnewtext)
        {
            if ((text.Length + WindowText.Text.Length) > 3500)
            {
                WindowText.Text = "";
            }
            if (addnewtext)
                WindowText.Text = text + Environment.NewLine;
            else
                WindowText.Text = WindowText.Text + text + Environment.NewLine;
        }
    }
}
