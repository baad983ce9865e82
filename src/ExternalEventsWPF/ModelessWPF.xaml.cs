/*
 * A modeless Revit window that checks a license before running the add-in's clash commands, and
 * keeps the user's options between sessions. The constructor ensures a per-user license file
 * exists and loads it through CheckLicFile. When that load sets CheckLicServer, UpdLicFile
 * re-activates the stored key with the LicenseSpring service, saves the result and reloads the
 * file. The shared updatedData dictionary carries the file's key/value pairs between each read,
 * edit and WriteData call, and licValid decides whether the command buttons reach the add-in.
 * Commands either call RevitExternalApp directly or store a request in the handler and raise the
 * ExternalEvent, so Revit runs them later in API context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AvoidMEPClashes2;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LicenseSpring;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;
using LicenseSpring.Scopes;

namespace ExternalEventsWPF
{
    public partial class ModelessWPF : Window
    {
        /// <summary>
        /// Rebuilt on every InitializeLicenseSpring call and handed to the shared license manager.
        /// </summary>
        LicenseSpring.Configuration configuration = null;
        /// <summary>
        /// Set by CheckLicFile when the stored MAC differs or the last online check is over 30 days
        /// old; the constructor reads it once to decide on an online recheck.
        /// </summary>
        bool CheckLicServer = false;
        /// <summary>
        /// Gate read by every command button; written by CheckLicFile and ActivateAnyKey.
        /// </summary>
        public bool licValid = false;
        bool isRunningactivation = false;
        bool isTrial = true;
        /// <summary>
        /// Key used for activation; UpdLicFile declares a local of the same name that hides this
        /// field.
        /// </summary>
        string lickey = "";
        /// <summary>
        /// Server dates are kept as "yyyy-MM-dd-HH-mm" strings, the only format getDate can parse
        /// back.
        /// </summary>
        string startdateServ = "";
        string enddateServ = "";
        string lisType1 = "";
        string filePath="";
        int daysLeftServ;
        /// <summary>
        /// Expiry returned by the service; ActivateAnyKey measures days left against it.
        /// </summary>
        DateTime endLic;
        /// <summary>
        /// The event and its handler work as a pair: MakeRequest writes the request into the
        /// handler, then raises the event.
        /// </summary>
        private ExternalEvent m_ExEvent;
        private EventHandler m_Handler;
        SolidColorBrush grayBrush = new SolidColorBrush(Colors.Gray);
        SolidColorBrush greenBrush = new SolidColorBrush(Colors.Green);
        SolidColorBrush redBrush = new SolidColorBrush(Colors.Red);
        /// <summary>
        /// Working copy of the license file, replaced by CheckLicFile with a copy of what was read.
        /// Code indexes it without checks, so every key it reads must already exist or a
        /// KeyNotFoundException follows.
        /// </summary>
        Dictionary<string, string> updatedData = new Dictionary<string, string>();


        public ModelessWPF(ExternalEvent exEvent, EventHandler handler)
        {
            InitializeComponent();
            // The license file lives in the user's local application data folder, so each Windows
            // user has their own record.
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folderPath = Path.Combine(appDataPath, "AvoidMepClashes");
            filePath = Path.Combine(folderPath, "lic.txt");

            // Restores the position saved by OnClosing, but only when its top-left corner lies
            // inside some screen's working area; otherwise the window is centred.
            if (!(Settings1.Default.WindowLeft == double.NaN))
            {
                double savedLeft = Settings1.Default.WindowLeft;
                double savedTop = Settings1.Default.WindowTop;

                // Check if the position is within any of the screens
                if (IsWindowPositionVisible(savedLeft, savedTop))
                {
                    // Apply the saved position if it's visible
                    this.Left = savedLeft;
                    this.Top = savedTop;
                }
                else
                {
                    // Set the window to a default position if outside of screen
                    this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
            }
            

            // Kept for MakeRequest and released in OnClosing.
            m_ExEvent = exEvent;
            m_Handler = handler;
            

            // The folder must exist before WriteData, because StreamWriter creates the file but
            // not missing directories.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            if (!File.Exists(filePath))
            {
                // Default record for a first run: "-" marks an unset date or key and "0" a cleared
                // flag. Key names must match those CheckLicFile reads. Run1 to Run20 hold the
                // times of the last twenty loads, newest first.
                Dictionary<string, string> data = new Dictionary<string, string>
                {
                    { "Key", "-" },                     //0
                    { "KeyTrial", "-" },                //1
                    { "StartServ", "-" },               //2
                    { "EndServ", "-" },                 //3
                    { "TrialinAct", "0" },              //4
                    { "IsValid", "0" },                 //5
                    { "TrialActDate", "-" },            //6
                    { "TrialFin", "-" },                //7
                    { "Lic", "0" },                     //8
                    { "LicFin", "-" },                  //9
                    { "CheckDate", "-" },               //10
                    { "MAC", "-" },                     //11
                    { "Run1", "-" },                    //12
                    { "Run2", "-" },                    //13
                    { "Run3", "-" },                    //14
                    { "Run4", "-" },                    //15
                    { "Run5", "-" },                    //16
                    { "Run6", "-" },                    //17
                    { "Run7", "-" },                    //18
                    { "Run8", "-" },                    //19
                    { "Run9", "-" },                    //20
                    { "Run10", "-" },                   //21
                    { "Run11", "-" },                   //22
                    { "Run12", "-" },                   //23
                    { "Run13", "-" },                   //24
                    { "Run14", "-" },                   //25
                    { "Run15", "-" },                   //26
                    { "Run16", "-" },                   //27
                    { "Run17", "-" },                   //28
                    { "Run18", "-" },                   //29
                    { "Run19", "-" },                   //30
                    { "Run20", "-" },                   //31
                };
                WriteData(filePath, data);
                
            }
            // Order matters: CheckLicFile fills updatedData, licValid and CheckLicServer, and only
            // then can UpdLicFile pick a stored key. UpdLicFile calls CheckLicFile again, so a
            // recheck records two Run entries for one opening.
            CheckLicFile();
            if (CheckLicServer)
            {
                UpdLicFile();
            }
            // The status prompt follows the final licValid, after any online recheck.
            if (!licValid)
            {
                setStatus("No active license. Request a trial or activate a key.");
            }
            else
            {
                setStatus("Select the main elements and click the button \"Save selection\", or run a selection of linked elements.");
            }

            

            UnitscomboBox.Items.Add("mm");
            UnitscomboBox.Items.Add("in");
            // Default unit follows the document's display units: METRIC gives mm, IMPERIAL gives
            // in, and anything else falls back to mm.
            if (RevitExternalApp.thisApp.m_revit.ActiveUIDocument.Document.DisplayUnitSystem == DisplayUnit.METRIC)
            {
                UnitscomboBox.SelectedItem = "mm";
                
            }
            else if(RevitExternalApp.thisApp.m_revit.ActiveUIDocument.Document.DisplayUnitSystem == DisplayUnit.IMPERIAL)
            {
                UnitscomboBox.SelectedItem = "in";
            }
            else
            {
                UnitscomboBox.SelectedItem = "mm";
            }
           
            
            // The saved unit then takes precedence over the document default.
            UnitscomboBox.SelectedItem = Settings1.Default.Unit;
            // Offset presets depend on the unit: 0 to 250 in steps of 50 for mm, and 0 to 10 in
            // steps of 2 for inches. edIzm shows the unit beside the offset.
            if (UnitscomboBox.SelectedItem == "mm")
            {
                offsetscomboBox.Items.Clear();
                offsetscomboBox.Items.Add(0);
                offsetscomboBox.Items.Add(50);
                offsetscomboBox.Items.Add(100);
                offsetscomboBox.Items.Add(150);
                offsetscomboBox.Items.Add(200);
                offsetscomboBox.Items.Add(250);
                edIzm.Text = "mm";
            }
            else if (UnitscomboBox.SelectedItem == "in")
            {
                offsetscomboBox.Items.Clear();
                offsetscomboBox.Items.Add(0);
                offsetscomboBox.Items.Add(2);
                offsetscomboBox.Items.Add(4);
                offsetscomboBox.Items.Add(6);
                offsetscomboBox.Items.Add(8);
                offsetscomboBox.Items.Add(10);
                edIzm.Text = "in";
            }

            anglecomboBox.Items.Add(15);
            anglecomboBox.Items.Add(30);
            anglecomboBox.Items.Add(45);
            anglecomboBox.Items.Add(60);
            anglecomboBox.Items.Add(90);
            // Offset and angle are restored through Text rather than SelectedItem, so a saved
            // value that is not one of the presets still appears.
            offsetscomboBox.Text = Settings1.Default.Offset;
            anglecomboBox.Text = Settings1.Default.Angle;
            leftradioButton.IsChecked = Settings1.Default.isLeft;
            rightradioButton.IsChecked = Settings1.Default.isRight;
            topradioButton.IsChecked = Settings1.Default.isTop;
            bottomradioButton.IsChecked = Settings1.Default.isBot;
            markcheckBox.IsChecked = Settings1.Default.isMarkCopy;
            clearcheckBox.IsChecked = Settings1.Default.isClearSel;
        }

        /// <summary>
        /// Only the top-left corner is tested, with inclusive bounds, against each screen's working
        /// area. For example, left -1900 on a monitor spanning -1920 to 0 returns true.
        /// </summary>
        private bool IsWindowPositionVisible(double left, double top)
        {
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (left >= screen.WorkingArea.Left && left <= screen.WorkingArea.Right &&
                    top >= screen.WorkingArea.Top && top <= screen.WorkingArea.Bottom)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Parses the file's "yyyy-MM-dd-HH-mm" stamps with the invariant culture. A malformed
        /// value such as "-" is swallowed and yields DateTime.Now, so a missing CheckDate reads as
        /// checked just now. A null input raises ArgumentNullException, which this catch does not
        /// handle.
        /// </summary>
        DateTime getDate(string v)
        {
            DateTime datetime = DateTime.Now;
            string format = "yyyy-MM-dd-HH-mm";

            try
            {
                datetime = DateTime.ParseExact(v, format, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException fEx)
            {

            }
            return datetime;
        }
       
        /// <summary>
        /// Called before every activation. Failures are shown through HandleException and not
        /// rethrown, so the caller carries on with an uninitialised manager.
        /// </summary>
        private void InitializeLicenseSpring()
        {
            try
            {
                configuration = LSConfig.CreateConfiguration();
                ILicenseManager manager = LicenseSpring.LicenseManager.GetInstance();
                manager.Initialize(configuration, null);
            }

            catch (Exception e)
            {
                HandleException(e);
            }
        }
        private void CheckLicTr_Click(object sender, RoutedEventArgs e)
        {
            
            

            
            // Both conditions are evaluated with the non-short-circuit &. The same test drives the
            // green indicator in the text and check box handlers.
            if ((TrialEmail.Text.Length != 0) & (termscheckBox.IsChecked.Value) )
            {
                
                try
                {
                    InitializeLicenseSpring();
                    string email = TrialEmail.Text;
                    ILicenseManager manager = LicenseSpring.LicenseManager.GetInstance();
                    // Requests a trial for the email. Its key is taken only when the returned id
                    // has no user, otherwise lickey keeps its earlier value.
                    LicenseID id = manager.GetTrialLicense(email);

                    if (id.IsEmpty())
                    {
                        MessageBox.Show("Empty trial license!");
                        return;
                    }
                    if (string.IsNullOrEmpty(id.User))
                    {
                        lickey = id.Key;
                    }
                    else
                    {

                    }

                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
                // Runs after the try block, so it also runs when the request failed, using
                // whatever lickey holds at that point.
                ActivateAnyKey(lickey);

                DateTime currentDate = DateTime.Now;
                // The first trial request stamps TrialActDate, and later requests keep it.
                // CheckLicFile treats "-" here as never licensed.
                if (updatedData["TrialActDate"] == "-")
                {
                    updatedData["TrialActDate"] = currentDate.ToString("yyyy-MM-dd-HH-mm");
                }
                WriteData(filePath, updatedData);
            }
            else
            {
                MessageBox.Show("Enter your email and accept the terms and conditions to get a trial license.");
            }
        }

        private void CheckLic_Click(object sender, RoutedEventArgs e)
        {
            // The grey placeholder text fits the key pattern, so it is rejected separately from
            // malformed input.
            bool valid = IsValidFormat(LisenceKeyBox.Text);
            if (valid && LisenceKeyBox.Text != "AAAA-AAAA-AAAA-AAAA")
            {
                InitializeLicenseSpring();
                ActivateAnyKey(LisenceKeyBox.Text);
            }else
            {
                MessageBox.Show("Type key for activation");
                return;
            }

            // Saves even when activation failed, so the IsValid "0" written by ActivateAnyKey's
            // catch is persisted.
            WriteData(filePath, updatedData);
        }
        /// <summary>
        /// Accepts four groups of four ASCII letters or digits, upper or lower case, e.g.
        /// "AB12-cd34-EF56-GH78". Any surrounding space or a different separator fails.
        /// </summary>
        private static bool IsValidFormat(string input)
        {
            // Regular expression to match the format XXXX-XXXX-XXXX-XXXX
            // where X can be any letter or digit.
            string pattern = @"^[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}$";

            // Use Regex to check if the input matches the pattern
            return Regex.IsMatch(input, pattern);
        }
        /// <summary>
        /// Activates the key online, then copies the current license into fields and updatedData. A
        /// valid trial sets TrialinAct, TrialFin and KeyTrial and clears Lic. A valid full license
        /// sets Lic, LicFin and Key and clears TrialinAct. An invalid license only clears IsValid.
        /// MAC and CheckDate are refreshed on every successful call, which restarts the 30-day
        /// recheck window in CheckLicFile.
        /// </summary>
        private void ActivateAnyKey(string keyyyy)
        {
            try
            {
                ILicenseManager manager = LicenseSpring.LicenseManager.GetInstance();
                // Only null is refused here; any other string, including an empty one, goes to the
                // service.
                if (keyyyy != null) manager.ActivateLicense(LicenseID.FromKey(keyyyy));
                else { MessageBox.Show("Type key for activation"); return; }


                ILicense license = manager.CurrentLicense();
                //Update the data form session and license
                lickey = license.Key();
                startdateServ = license.StartDate().ToString("yyyy-MM-dd-HH-mm");
                enddateServ = license.ValidityPeriod().ToString("yyyy-MM-dd-HH-mm");
                daysLeftServ = license.DaysRemaining();
                endLic = license.ValidityPeriod();
                string licensetype = "";

                if (license.IsValid())
                {
                    setStatus("Select the main elements and click the button \"Save selection\", or run a selection of linked elements.");
                    licValid = true;
                    updatedData["IsValid"] = "1";
                    updatedData["StartServ"] = startdateServ;
                    updatedData["EndServ"] = enddateServ;
                    if (license.IsTrial())
                    {
                        updatedData["TrialinAct"] = "1";
                        updatedData["Lic"] = "0";
                        updatedData["TrialFin"] = enddateServ;
                        updatedData["KeyTrial"] = lickey;
                        licensetype = "Trial, ";
                    }
                    if (!license.IsTrial())
                    {
                        updatedData["Lic"] = "1";
                        updatedData["TrialinAct"] = "0";
                        updatedData["LicFin"] = enddateServ;
                        updatedData["Key"] = lickey;
                        licensetype = "Activated, ";
                    }
                }
                else
                {
                    licValid = false;
                    updatedData["IsValid"] = "0";

                }
                updatedData["MAC"] = GetMac();
                DateTime current = DateTime.Now;
                updatedData["CheckDate"] = current.ToString("yyyy-MM-dd-HH-mm");
                TimeSpan timeRemaining = endLic - current;
                // TimeSpan.Days truncates, so the +1 counts a started day as a whole one. For
                // example, 10 days 3 hours left gives Days 10 and "11 days left".
                string timeRem = (timeRemaining.Days+1).ToString();
                string messg = licensetype + timeRem + " days left";
                Lisencestatus.Text = messg;
            }
            catch (Exception ex)
            {
                // Offline grace: when the failure is exactly the connection-failure message and
                // the last successful check is under 35 days old, the stored state is kept
                // silently. Any other error, or an older check, clears IsValid and shows the
                // message. CheckDate must exist in updatedData or this catch throws.
                DateTime lastupd = getDate(updatedData["CheckDate"]);
                DateTime current = DateTime.Now;
                TimeSpan timeRemaining = current - lastupd;
                string msg1 = "Could not connect to licensing backend.";
                if (timeRemaining.TotalDays < 35 && ex.Message == msg1)
                {

                }
                else
                {
                    updatedData["IsValid"] = "0";
                    HandleException(ex);
                }
            }
        }
        /// <summary>
        /// Returns the physical address of the first Ethernet adapter in enumeration order, as hex
        /// digits without separators. With no Ethernet adapter it returns "test", so the machine
        /// comparison in CheckLicFile then compares against that fixed value.
        /// </summary>
        string GetMac()
        {
            string macAddresses = "test";
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    macAddresses =
                        nic.GetPhysicalAddress().ToString();
                    break;
                }
            }
            return macAddresses;
        }
        /// <summary>
        /// Re-activates whichever key the file marks as current: the trial key if TrialinAct is
        /// "1", else the full key if Lic is "1", else an empty string. It then saves and reloads
        /// the file so licValid, the status text and the Run history reflect the server's answer.
        /// </summary>
        private void UpdLicFile()
        {
            string lickey = "";
            

            if (updatedData["TrialinAct"] == "1")
            {
                lickey = updatedData["KeyTrial"];     
                
                
                
            }
            else if (updatedData["Lic"] == "1")
            {
                    
                lickey = updatedData["Key"];
                
            }
            InitializeLicenseSpring();
            ActivateAnyKey(lickey);
            WriteData(filePath, updatedData);
            CheckLicFile();
        }
        /// <summary>
        /// Rebuilds the license state from the file and saves it back. Branches read the values as
        /// loaded (data) but write into updatedData, so changes made earlier in a pass do not steer
        /// later branches. The exception is the final IsValid check, which reads updatedData. Any
        /// missing key throws, skips the save and handler wiring, and shows the error.
        /// </summary>
        private void CheckLicFile()
        {
            try
            {
                string trialDate = "TrialActDate"; string isValid = "IsValid"; string trialFin = "TrialFin"; string lic = "Lic";
                string licFin = "LicFin"; string checkdate = "CheckDate"; string run1 = "Run1"; string key = "Key";
                string isTrial = "TrialinAct";
                string type = "";
                Dictionary<string, string> data = ReadData(filePath);
                updatedData = new Dictionary<string, string>(data);
                lickey = data[key];
                DateTime current = DateTime.Now;
                string day = current.ToString("yyyy-MM-dd-HH-mm");
                // On the first run the current MAC is stored. A later mismatch, for example when
                // the file was copied from another machine, invalidates the license and forces an
                // online recheck.
                if (data["MAC"] == "-")
                {
                    updatedData["MAC"] = GetMac();
                }
                else if (updatedData["MAC"] != GetMac())
                {
                    CheckLicServer = true;
                    updatedData[isValid] = "0";
                }
                if (data[trialDate] == "-")
                {
                    Lisencestatus.Text = "No active license";
                }
                else if (data[isTrial] == "1")
                {
                    type = "Trial, ";
                    DateTime fintr = getDate(updatedData["TrialFin"]);
                    TimeSpan timeRemaining = fintr - current;
                    string timeRem = (timeRemaining.Days + 1).ToString();

                    string timeRemabs = Math.Abs(timeRemaining.Days + 1).ToString();
                    string messg = type + timeRem + " days left";
                    if (timeRemaining.Days < 0)
                    {
                        messg = "Trial finished " + timeRemabs + " days ago";
                        updatedData[isValid] = "0";
                    }
                    Lisencestatus.Text = messg;
                }
                else if (data[lic] == "1")
                {
                    type = "Active, ";
                    DateTime finlic = getDate(updatedData[licFin]);
                    TimeSpan timeRemaining = finlic - current;
                    string timeRem = (timeRemaining.Days + 1).ToString();
                    string messg = type + timeRem + " days left";
                    Lisencestatus.Text = messg;
                    LisenceKeyBox.Text = updatedData["Key"];
                    if (timeRemaining.Days+1 < 0)
                    {
                        updatedData[lic] = "0";
                        updatedData[isValid] = "0";
                        string timeRemabs = Math.Abs(timeRemaining.Days+1).ToString();
                        messg = "License finished "+ timeRemabs+ " days ago";
                    }


                }



                // A license stored as valid is rechecked online once the last successful check is
                // more than 30 days old.
                if (data[isValid] == "1")
                {
                    DateTime lastupd = getDate(updatedData["CheckDate"]);
                    TimeSpan diff = current - lastupd;

                    if (diff.TotalDays > 30)
                    {
                        CheckLicServer = true;
                    }
                }
                // Shifts the run history down one slot, reading from the loaded data so copies do
                // not cascade. For example, old Run1 becomes Run2 and old Run19 becomes Run20,
                // while old Run20 is dropped. Run1 then gets the current time.
                for (int i = 1; i < 20; i++)
                {
                    string runi = "Run" + i.ToString();
                    string runi1 = "Run" + (i + 1).ToString();
                    updatedData[runi1] = data[runi];
                }
                updatedData[run1] = day;
                // licValid follows the final IsValid. A value other than "0" or "1" leaves it
                // unchanged.
                if (updatedData[isValid] == "0")
                {
                    licValid = false;
                    Lisencestatus.Text = "No active license";
                }
                else
                {
                    if (updatedData[isValid] == "1")
                    {
                        licValid = true;
                    }
                }
                

                WriteData(filePath, updatedData);
                // The handlers are added on every call, so after UpdLicFile's second pass each
                // toggle invokes them twice. They only set fixed heights, so repeated calls give
                // the same result.
                ExpandCollapseButton.Checked += ExpandCollapseButton_Checked;
                ExpandCollapseButton.Unchecked += ExpandCollapseButton_Unchecked;
                // A valid license collapses the hidden rows, and an invalid one expands them.
                if (licValid)
                {
                    SetToggleButtonState(false);
                }
                else
                {
                    SetToggleButtonState(true);
                }
                
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }
        /// <summary>
        /// Each line is decrypted with the same cipher and key as WriteData and split on the exact
        /// ": " separator. Lines with no separator, or with more than one, are dropped, so a value
        /// containing ": " is lost. A repeated key keeps its last value. A missing file gives an
        /// empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadData(string filePath)
        {
            VigenereCipher cipher = new VigenereCipher();
            string key = "YOUR-LICENSE-FILE-KEY";
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);
                foreach (string line in lines)
                {
                    string decryptedLine = cipher.Decrypt(line, key);
                    string[] parts = decryptedLine.Split(new[] { ": " }, StringSplitOptions.None);
                    if (parts.Length == 2)
                    {
                        data[parts[0].Trim()] = parts[1].Trim();
                    }
                }
            }
            return data;
        }
        /// <summary>
        /// Same parsing as ReadData, but for lines stored in plain text without decryption.
        /// </summary>
        private static Dictionary<string, string> ReadDataNoCr(string filePath)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);
                foreach (string line in lines)
                {
                    string[] parts = line.Split(new[] { ": " }, StringSplitOptions.None);
                    if (parts.Length == 2)
                    {
                        data[parts[0].Trim()] = parts[1].Trim();
                    }
                }
            }
            return data;
        }
        /// <summary>
        /// Overwrites the whole file with one encrypted "Key: Value" line per entry. The separator
        /// must match the split in ReadData.
        /// </summary>
        private static void WriteData(string filePath, Dictionary<string, string> data)
        {
            VigenereCipher cipher = new VigenereCipher();
            string key = "YOUR-LICENSE-FILE-KEY";

            using (StreamWriter sw = new StreamWriter(filePath))
            {
                foreach (var kvp in data)
                {
                    string plainLine = kvp.Key + ": " + kvp.Value;
                    string encryptedLine = cipher.Encrypt(plainLine, key);
                    sw.WriteLine(encryptedLine);
                }
            }
        }

        /// <summary>
        /// The dialog title tells LicenseSpring errors apart from all other errors.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (ex is LicenseSpringException) MessageBox.Show(ex.Message, "LicenseSpring exception occurred");
            else MessageBox.Show(ex.Message, "Exception occured");
        }

        /// <summary>
        /// Saves the position the constructor restores, then releases the external event before the
        /// base handling runs.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Settings1.Default.WindowLeft = this.Left;
            Settings1.Default.WindowTop = this.Top;
            Settings1.Default.Save();
            
            m_ExEvent.Dispose();
            m_ExEvent = null;
            m_Handler = null;
            base.OnClosing(e);
        }

        /// <summary>
        /// Together with LicTextBox_LostFocus, this makes the key box show a grey placeholder while
        /// empty. CheckLic_Click refuses that placeholder value.
        /// </summary>
        private void LicTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clear the text and set the text color to black when the TextBox gets focus
            if (LisenceKeyBox.Text == "AAAA-AAAA-AAAA-AAAA")
            {
                LisenceKeyBox.Text = "";
                LisenceKeyBox.Foreground = Brushes.Black; // Set text color to black
            }
        }

        private void LicTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Restore the placeholder text and set the text color to gray when the TextBox loses focus
            if (string.IsNullOrWhiteSpace(LisenceKeyBox.Text))
            {
                LisenceKeyBox.Text = "AAAA-AAAA-AAAA-AAAA";
                LisenceKeyBox.Foreground = Brushes.Gray; // Set text color to gray
            }
        }
        /// <summary>
        /// Height given to each hidden row when expanded; collapsed rows get 0.
        /// </summary>
        private const double HiddenAreaExpandedHeight = 26;  // Adjust this height as needed
        private void ExpandCollapseButton_Checked(object sender, RoutedEventArgs e)
        {
            HandleChecked();
        }

        private void ExpandCollapseButton_Unchecked(object sender, RoutedEventArgs e)
        {
            HandleUnchecked();
        }
        /// <summary>
        /// Setting IsChecked raises Checked or Unchecked only when the state actually changes, so
        /// the matching handler is also called directly to apply the heights in every case.
        /// </summary>
        private void SetToggleButtonState(bool isChecked)
        {
            ExpandCollapseButton.IsChecked = isChecked;
            if (isChecked)
            {
                HandleChecked();
            }
            else
            {
                HandleUnchecked();
            }
        }

        /// <summary>
        /// Expands all fifteen hidden rows to the same height.
        /// </summary>
        private void HandleChecked()
        {
            HiddenArea1.Height = HiddenAreaExpandedHeight;
            HiddenArea2.Height = HiddenAreaExpandedHeight;
            HiddenArea3.Height = HiddenAreaExpandedHeight;
            HiddenArea4.Height = HiddenAreaExpandedHeight;
            HiddenArea5.Height = HiddenAreaExpandedHeight;
            HiddenArea6.Height = HiddenAreaExpandedHeight;
            HiddenArea7.Height = HiddenAreaExpandedHeight;
            HiddenArea8.Height = HiddenAreaExpandedHeight;
            HiddenArea9.Height = HiddenAreaExpandedHeight;
            HiddenArea10.Height = HiddenAreaExpandedHeight;
            HiddenArea11.Height = HiddenAreaExpandedHeight;
            HiddenArea12.Height = HiddenAreaExpandedHeight;
            HiddenArea13.Height = HiddenAreaExpandedHeight;
            HiddenArea14.Height = HiddenAreaExpandedHeight;
            HiddenArea15.Height = HiddenAreaExpandedHeight;
        }

        private void HandleUnchecked()
        {
            HiddenArea1.Height = 0;
            HiddenArea2.Height = 0;
            HiddenArea3.Height = 0;
            HiddenArea4.Height = 0;
            HiddenArea5.Height = 0;
            HiddenArea6.Height = 0;
            HiddenArea7.Height = 0;
            HiddenArea8.Height = 0;
            HiddenArea9.Height = 0;
            HiddenArea10.Height = 0;
            HiddenArea11.Height = 0;
            HiddenArea12.Height = 0;
            HiddenArea13.Height = 0;
            HiddenArea14.Height = 0;
            HiddenArea15.Height = 0;
        }
        /// <summary>
        /// Highlights in green the arrow that matches the checked button's XAML name and greys the
        /// others. A name not listed here changes nothing.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton selectedRadioButton = sender as RadioButton;

            if (selectedRadioButton != null)
            {
                if (selectedRadioButton.Name == "topradioButton")
                {
                    ArrowPathTop.Fill = greenBrush;
                    ArrowPathBot.Fill = grayBrush;
                    ArrowPathLef.Fill = grayBrush;
                    ArrowPathRig.Fill = grayBrush;
                }
                else if (selectedRadioButton.Name == "leftradioButton")
                {
                    ArrowPathTop.Fill = grayBrush;
                    ArrowPathBot.Fill = grayBrush;
                    ArrowPathLef.Fill = greenBrush;
                    ArrowPathRig.Fill = grayBrush;
                }
                else if (selectedRadioButton.Name == "rightradioButton")
                {
                    ArrowPathTop.Fill = grayBrush;
                    ArrowPathBot.Fill = grayBrush;
                    ArrowPathLef.Fill = grayBrush;
                    ArrowPathRig.Fill = greenBrush;
                }
                else if (selectedRadioButton.Name == "bottomradioButton")
                {
                    ArrowPathTop.Fill = grayBrush;
                    ArrowPathBot.Fill = greenBrush;
                    ArrowPathLef.Fill = grayBrush;
                    ArrowPathRig.Fill = grayBrush;
                }
            }
        }
        /// <summary>
        /// The request id must be stored before Raise, because Revit calls the handler later, when
        /// it is idle, and the handler reads the id then.
        /// </summary>
        private void MakeRequest(RevitRequestId requestId)
        {
            m_Handler.RevitRequest.Make(requestId);
            m_ExEvent.Raise();
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            // Saves the main selection directly on the window's thread, without going through the
            // external event.
            if (licValid) RevitExternalApp.thisApp.SaveSelMain();
            else { MessageBox.Show("License not activated"); }
        }

        /// <summary>
        /// These public setters let the add-in update the selection counters and their colours
        /// shown in the window.
        /// </summary>
        public void fixedchangeSelMnum(int count)
        {
            fixedSel.Text = count.ToString();
        }


        public void fixedchangeSelClashnum(int count)
        {
            fixedSelclached.Text = count.ToString();
        }
        public void fixedchangeSelLinknum(string count)
        {
            fixedSellink.Text = count.ToString();
        }

        public void fixedchangeSelMnumColor(SolidColorBrush col)
        {
            fixedSel.Foreground = col;
        }

        public void fixedchangeSelClashnumColor(SolidColorBrush col)
        {
            fixedSelclached.Foreground = col;
        }
        public void setStatus(string count)
        {
            Whattodo.Text = count;
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            if (licValid) MakeRequest(RevitRequestId.SelectMLink);
            else { MessageBox.Show("License not activated"); }
        }

        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            if (licValid)
            {
                // Order matters: the form values and the clashed selection are stored in the
                // add-in before FixClash is queued, so the handler works with current data.
                RevitExternalApp.thisApp.GetFromForm();

                RevitExternalApp.thisApp.SaveSelClashed();
                MakeRequest(RevitRequestId.FixClash);
            }
            else { MessageBox.Show("License not activated"); }


        }

        /// <summary>
        /// Sends one 48-byte NTP request over UDP to the first resolved address of a public time
        /// server and reads the reply into the same buffer. The transmit timestamp is at offset 40
        /// (seconds) and 44 (fraction of a second in units of 1/2^32). Both are big-endian, hence
        /// the swaps.
        /// </summary>
        public static DateTime GetNetworkTime()
        {
            // NTP port
            const int ntpPort = 123;

            // NTP packet size
            const int ntpDataLength = 48;

            // Initialize NTP packet
            byte[] ntpData = new byte[ntpDataLength];
            ntpData[0] = 0x1B; // LI=0, VN=3, Mode=3

            // Connect to NTP server
            var addresses = Dns.GetHostEntry("time.windows.com").AddressList;
            var connect = new IPEndPoint(addresses[0], ntpPort);

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(connect);
                socket.Send(ntpData);
                socket.Receive(ntpData);
                socket.Close();
            }

            // Convert received NTP data to DateTime
            ulong intPart = BitConverter.ToUInt32(ntpData, 40);
            ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

            // Convert from network byte order to host byte order
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            // A fraction of 0x80000000 adds (0x80000000 × 1000) / 2^32 = 500 ms to the whole
            // seconds.
            var milliseconds = intPart * 1000 + (fractPart * 1000) / 0x100000000L;

            // Calculate DateTime
            DateTime netTime = (new DateTime(1900, 1, 1)).AddMilliseconds((long)milliseconds);

            return netTime;
        }

        /// <summary>
        /// Reverses the four bytes of the low 32 bits. For example, 0x12345678 becomes 0x78563412;
        /// any higher bits are ignored.
        /// </summary>
        static uint SwapEndianness(ulong x)
        {
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }

        private void LisenceKeyBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Shows the terms in a modal dialog. Marking the event handled stops the hyperlink from
        /// also navigating.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            TermsAndConditionsWindow termsWindow = new TermsAndConditionsWindow();
            termsWindow.ShowDialog();
            e.Handled = true;
        }

        /// <summary>
        /// Shows the placeholder only while the email box is empty, then recolours the trial
        /// indicator using the same test as CheckLicTr_Click.
        /// </summary>
        private void EmailBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(TrialEmail.Text))
            {
                PlaceholderTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                PlaceholderTextBlock.Visibility = Visibility.Collapsed;
            }

            if ((TrialEmail.Text.Length != 0) & (termscheckBox.IsChecked.Value))
            {
                LicenseCheckColorTr.Fill = greenBrush;
            }
            else
            {
                LicenseCheckColorTr.Fill = grayBrush;
            }
        }

        /// <summary>
        /// Opens the purchase page in the default browser through the shell.
        /// </summary>
        private void BuyLic_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.elrizo.com/product-page/avoidmepclashes-revit",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// While SelectionChanged runs, ComboBox.Text still holds the previous item, so Text "in"
        /// means the user has just chosen mm. In that case the mm presets and label are loaded, and
        /// the reverse applies for "mm". Index 1 selects 50 mm or 2 in.
        /// </summary>
        private void UnitscomboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UnitscomboBox.Text == "in")
            {
                offsetscomboBox.Items.Clear();
                offsetscomboBox.Items.Add(0);
                offsetscomboBox.Items.Add(50);
                offsetscomboBox.Items.Add(100);
                offsetscomboBox.Items.Add(150);
                offsetscomboBox.Items.Add(200);
                offsetscomboBox.Items.Add(250);

                offsetscomboBox.SelectedIndex = 1;
                edIzm.Text = "mm";
            }
            else if (UnitscomboBox.Text == "mm")
            {
                offsetscomboBox.Items.Clear();
                offsetscomboBox.Items.Add(0);
                offsetscomboBox.Items.Add(2);
                offsetscomboBox.Items.Add(4);
                offsetscomboBox.Items.Add(6);
                offsetscomboBox.Items.Add(8);
                offsetscomboBox.Items.Add(10);


                offsetscomboBox.SelectedIndex = 1;
                edIzm.Text = "in";
            }
        }

        /// <summary>
        /// Checking and unchecking share one rule: the indicator is green only when an email is
        /// entered and the terms are accepted.
        /// </summary>
        private void termscheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if ((TrialEmail.Text.Length != 0) & (termscheckBox.IsChecked.Value))
            {
                LicenseCheckColorTr.Fill = greenBrush;
            }
            else
            {
                LicenseCheckColorTr.Fill = grayBrush;
            }
        }

        private void termscheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            if ((TrialEmail.Text.Length != 0) & (termscheckBox.IsChecked.Value))
            {
                LicenseCheckColorTr.Fill = greenBrush;
            }
            else
            {
                LicenseCheckColorTr.Fill = grayBrush;
            }
        }

        /// <summary>
        /// Clears the saved main selection in the add-in; unlike the command buttons, it does not
        /// check the license.
        /// </summary>
        private void ClearSelect_Click(object sender, RoutedEventArgs e)
        {
            RevitExternalApp.thisApp.ClearSelMain();
        }
    }
}
