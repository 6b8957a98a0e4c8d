/*
 * Drives one connected GoToTags NFC reader through a single shared controller that writes a
 * person's check-in JSON to an RFID band or reads it back. Initialise unlocks the SDK licence,
 * requires exactly one reader, subscribes to its tag event and starts listening at once.
 * StartListenForTag then sets ReaderMode and the JSON in TagData, and processes any tag already on
 * the reader. Every presented tag goes through TagIsFound, which writes and verifies or only reads
 * according to ReaderMode and always raises TagFound with the outcome. Initialised, ReaderMode and
 * TagData are the state these steps share, so Initialise must succeed before StartListenForTag
 * does anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GoToTags.Nfc;
using GoToTags.Nfc.Devices;
using GoToTags.Nfc.Ndef;
using Newtonsoft.Json;
using GoToTags.Common.Licensing;
using WelraRix.Base.Extensions;

namespace WelraRix.RFIDCheckin
{
    public sealed class RFIDControllerGoToTags
    {
        #region Initialisation

        /// <summary>
        /// Set to true by CheckForExistingTag when one or more tags already sit on the reader;
        /// nothing in this class sets it back to false.
        /// </summary>
        public bool ExistingTagFound { get; private set; }

        /// <summary>
        /// Passed to TagFound subscribers: DataOK false with ErrorMessage on failure, and DataOnTag
        /// null whenever no check-in could be parsed.
        /// </summary>
        public class TagFoundEventArgs : EventArgs
        {
            public bool DataOK { get; set; }
            public RFIDReaderMode ReaderMode { get; set; }
            public RFIDCheckinObj DataOnTag { get; set; }
            public string ErrorMessage { get; set; }
        }

        private static readonly RFIDControllerGoToTags instance = new RFIDControllerGoToTags();
        private static readonly Lazy<RFIDControllerGoToTags> lazy = new Lazy<RFIDControllerGoToTags>(() => new RFIDControllerGoToTags());

        /// <summary>
        /// Lazy creates the controller on first access; its default mode is thread-safe, so
        /// concurrent first calls still share one instance.
        /// </summary>
        public static RFIDControllerGoToTags Instance { get { return lazy.Value; } }

        private RFIDControllerGoToTags()
        {

        }
        public event EventHandler<TagFoundEventArgs> TagFound;

        private void OnTagFound(TagFoundEventArgs e)
        {
            if (TagFound != null)
                TagFound(this, e);
        }

        private Device NFCReader { get; set; }
        /// <summary>
        /// JSON set by StartListenForTag; it is null until that method first succeeds, and
        /// WriteAndCheckRead then refuses to write.
        /// </summary>
        private string TagData { get; set; }
        /// <summary>
        /// True only after the licence and the reader lookup both succeed; StartListenForTag clears
        /// it on an exception so that Initialise must run again.
        /// </summary>
        private bool Initialised { get; set; }


        public bool LogToFile { get; set; }
        private string LogFilePath { get; set; }

        public RFIDReaderMode ReaderMode { get; set; }

        private string RFIDLicence { get; set; }


        /// <summary>
        /// Turns any exception from the licence unlock into the innermost exception's message in
        /// err and a false result.
        /// </summary>
        private bool SetLicence(string licenceKey, out string err)
        {
            err = "";
            try
            {
                LicenseManager.Instance.Unlock(licenceKey);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// The log settings are updated on every call, but an already initialised controller
        /// returns at once without checking the licence or reader again. A blank licence keeps the
        /// one stored by an earlier call.
        /// </summary>
        public bool Initialise(bool logToFile, string logFilePath, string rfidLicence, out string initialisationError)
        {
            initialisationError = "";
            this.LogToFile = logToFile;
            this.LogFilePath = logFilePath;

            if (this.Initialised)
                return true;

            var initialised = false;
            if (!string.IsNullOrWhiteSpace(rfidLicence))
                this.RFIDLicence = rfidLicence;

            if (SetLicence(this.RFIDLicence, out initialisationError))
            {
                initialised = true;
            }
            else
            {
                // The SDK message from SetLicence is appended after this prefix.
                initialisationError = "The licence key for RFID SDK is incorrect." + initialisationError;
            }

            if (initialised)
            {
                // This overwrites any earlier message; on success GetGoTagReader leaves it "".
                this.NFCReader = GetGoTagReader(out initialisationError);
                if (this.NFCReader == null)
                {
                    WriteLogToFile(string.Format("In Initialise - GetGoTagReader failed :{0}", initialisationError));
                    initialised = false;
                }
                else
                {
                    WriteLogToFile("In Initialise - All OK");
                    if (this.NFCReader.HasTagBuzzer)
                    {
                        this.NFCReader.EnableTagBuzzer(true);
                    }
                }
            }

            if (!initialised)
            {
                // Appended to whatever message the licence or reader step left.
                initialisationError +=
                    "You will not be able to use RFID.";
            }
            else
            {
                //Add the event for tag found
                this.NFCReader.TagFound -= NFCReader_TagFound;
                // Unsubscribing first keeps a single subscription when Initialise succeeds after
                // an earlier failed attempt, so each tag raises TagFound once.
                this.NFCReader.TagFound += NFCReader_TagFound;

                //start the listener immediately so if the user presses a tag before the form requires it the
                //event will defintely catch it
                this.NFCReader.StartListenTags();
            }

            this.Initialised = initialised;

            return initialised;
        }

        #endregion //Initialisation

        #region Read functions

        /* To read 
                       1)need to connect to the tag 
                       2)need to be able to read the NDef message
        */
        private bool ReadData(Device device, TagInformation tagInfo, out string tagData, out string errMsg)
        {
            // Returns true even when the tag holds no records, leaving tagData "", which
            // ConvertJsonToCheckinObject reports as "No data was found on the band."
            WriteLogToFile("In ReadData");
            errMsg = "";
            var errs = new StringBuilder();
            tagData = "";
            try
            {
                using (var ndefTag = NdefTechnology.Connect(device, tagInfo))
                {
                    WriteLogToFile("In ReadData.Connected OK");
                    // read NDEF message
                    NdefMessage message = ndefTag.GetNdefMessage();
                    // The first record is cast to NdefMimeRecord; a record of another type throws,
                    // and the catch below reports it as a read error.
                    if (message.NdefRecords.Any())
                    {
                        //value is in the first record
                        var record = (NdefMimeRecord)message.NdefRecords[0];
                        var payload = record.Payload;
                        // UTF-8 matches the encoding WriteData uses, so names keep any non-ASCII
                        // characters.
                        tagData = Encoding.UTF8.GetString(payload);
                    }
                    else
                    {
                        WriteLogToFile("In ReadData.No NDefRecords found");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception text goes only to the log; the caller gets generic advice.
                errs.AppendLine("There was an unexpected error reading from the tag:");
                errs.Append("Make sure you are leaving the tag on the reader for long enough.");
                errMsg = errs.ToString();
                WriteLogToFile(string.Format("In ReadData.Exception found:{0}", ex.ToString()));
                return false;
            }
        }


        #endregion //Read

        #region Write functions

        /* To write you need to
        1)Connect to the tag
        2)Format the tag if required
        3)Write data to the tag
        4)Read it back to make sure it's written OK
        */
        private bool WriteAndCheckRead(Device device, TagInformation tagInfo, string tagData, out RFIDCheckinObj readObject, out string errMsg)
        {
            // Writes tagData, then reads the tag again through CheckReadData; both steps must pass
            // for true.
            WriteLogToFile("In WriteAndCheckRead");
            readObject = null;
            var err = new StringBuilder();

            // TagData is null only before StartListenForTag has stored any JSON; an empty object
            // is returned instead of null here.
            if(tagData == null)
            {
                readObject = new RFIDCheckinObj();
                errMsg = "No data has been set to write to the tag.";
                return false;
            }

            if (WriteData(device, tagInfo, tagData, out errMsg))
            {
                // In WriteAndReadTag mode the read text must equal tagData exactly, so a partial
                // or stale write fails here.
                WriteLogToFile("In WriteAndCheckRead.WriteData OK");
                //double check
                if (CheckReadData(device, tagInfo, tagData, out readObject, out errMsg))
                {
                    WriteLogToFile("In WriteAndCheckRead.ReadData OK");
                    return true; //successful read back
                }
                err.AppendLine("The tag was written to OK, but there was an error reading back from the tag:");
                err.Append("Make sure you are leaving the tag on the reader for long enough.");
                // The detailed message is logged before errMsg is replaced with the user-facing
                // text.
                WriteLogToFile(string.Format("In WriteAndCheckRead.CheckReadData false.Error: {0}", errMsg));
                errMsg = err.ToString();
                return false;

            }
            err.AppendLine("There was an unexpected error writing to the tag:");
            err.Append("Make sure you are leaving the tag on the reader for long enough.");
            WriteLogToFile(string.Format("In WriteAndCheckRead. {0}", errMsg));
            errMsg = err.ToString();
            return false;

        }
    
        /// <summary>
        /// Reads the tag and parses it into a check-in. Since &amp;&amp; binds tighter than ||, the
        /// test is (write mode and text equal) or read-only mode, so read-only mode ignores
        /// tagData. On a mismatch errMsg stays "" and false is returned.
        /// </summary>
        private bool CheckReadData(Device device, TagInformation tagInfo, string tagData, out RFIDCheckinObj readObject, out string errMsg)
        {
            string readData;
            var checkOK = false;
            readObject = null;
            if (ReadData(device, tagInfo, out readData, out errMsg))
            {
                WriteLogToFile("In CheckReadData.ReadData OK");
                //just read, or written and confirmed?
                if (ReaderMode == RFIDReaderMode.WriteAndReadTag && readData == tagData ||
                    this.ReaderMode == RFIDReaderMode.ReadTagOnly)
                {
                    var objError = "";
                    var readCheckin = ConvertJsonToCheckinObject(readData, out objError);
                    // Null here covers JSON errors as well as text that deserializes to no object.
                    if (readCheckin == null)
                    {
                        WriteLogToFile(string.Format("In CheckReadData.readdata is null. Errors:{0}", objError));
                        errMsg = string.Format("An unexpected error was found reading the tag: {0}", objError);
                    }
                    else
                    {
                        readObject = readCheckin;
                        checkOK = true;
                    }
                }
                else
                {
                    WriteLogToFile("In CheckReadData.readData <> tagData");
                }
            }

            return checkOK;
        }

        #endregion //Write functions

        private void NFCReader_TagFound(Device device, TagInformation tagInfo)
        {
            WriteLogToFile("In NFCReader_TagFound");
            TagIsFound(device, tagInfo);
        }
        /// <summary>
        /// Runs both from the reader's tag event and from CheckForExistingTag; the finally block
        /// raises TagFound whether processing succeeded, failed or threw.
        /// </summary>
        private void TagIsFound(Device device, TagInformation tagInfo)
        {
            //this is the tag
            var args = new TagFoundEventArgs();
            try
            {
                args.ReaderMode = ReaderMode;
                string errMsg;
                RFIDCheckinObj readDataObj;
                switch (this.ReaderMode)
                {
                    case RFIDReaderMode.WriteAndReadTag:
                        args.DataOK = WriteAndCheckRead(device, tagInfo, this.TagData, out readDataObj, out errMsg);
                        break; 
                    case RFIDReaderMode.ReadTagOnly:
                        args.DataOK = CheckReadData(device, tagInfo, this.TagData, out readDataObj, out errMsg);
                        break;
                    // Reached only when ReaderMode holds a value outside the enum, such as a cast
                    // integer; DataOK stays false.
                    default:
                        readDataObj = null;
                        errMsg = string.Format("Unknown ReaderMode:{0}", this.ReaderMode);
                        break; 
                }
                //hold some data 
                args.DataOnTag = ObjectEx._DeepCopy(readDataObj);
                args.ErrorMessage = errMsg;
            }
            catch(Exception ex)
            {
                WriteLogToFile("In TagIsFound - exception");
                // After an exception DataOnTag keeps its default of null.
                args.DataOK = false;
                args.ErrorMessage = string.Format("Unexpected error : {0}", ex.GetBaseException().Message);

            }
            finally
            {
                WriteLogToFile("In TagIsFound - finally. Calling OnTagFound");
                OnTagFound(args);
            }
        }

        /// <summary>
        /// Listening itself began in Initialise; this only sets the mode and the JSON payload that
        /// the next tag uses. The check-in is serialized in both modes, though only WriteAndReadTag
        /// writes it.
        /// </summary>
        public bool StartListenForTag(RFIDCheckinObj checkin, 
            RFIDReaderMode readerMode, out string err)
        {
            WriteLogToFile("In StartListenForDataToTag");
            err = "";
            this.ReaderMode = readerMode;
            if (this.Initialised)
            {
                try
                {
                    WriteLogToFile("In StartListenForDataToTag. Initialise OK");

                    this.TagData = Newtonsoft.Json.JsonConvert.SerializeObject(checkin);

                    //Take note if a tag is already on the reader now
                    CheckForExistingTag();
                    return true;
                }
                catch (Exception ex)
                {
                    WriteLogToFile(string.Format("In StartListenForDataToTag. Unexpected error: {0}",ex.ToString()));
                    err = "An unexpected error with the RFID reader occurred." + Environment.NewLine +
                    "Please try again." + Environment.NewLine + Environment.NewLine +
                    "If you continue to see this message,close the screen or reset and try again.";
                    // Later calls then fail with the not-initialised message until Initialise runs
                    // again, which repeats the licence and reader lookup.
                    this.Initialised = false;
                    return false;
                }
            }
            else
            {
                //there is an error with the reader
                err = "The RFID reader has not been initialised correctly. Reset or close the screen and re-open to run initialisation again";
                return false;
            }
        }
        /// <summary>
        /// Covers a tag that was placed on the reader before StartListenForTag. One tag takes the
        /// normal TagIsFound path, several raise TagFound with an error and none is processed, and
        /// none raises nothing.
        /// </summary>
        private void CheckForExistingTag()
        {
            WriteLogToFile("In CheckForExistingTag");
            //check if there's a tag already held on the reader
            var existingTags = this.NFCReader.GetTags();
            var cnt = existingTags.Length;
            var args = new TagFoundEventArgs();

            switch (cnt)
            {
                case 0:
                    WriteLogToFile("In CheckForExisting.No tags found");
                    break;
                case 1: // success
                    WriteLogToFile("In CheckForExisting.Found a tag");
                    this.ExistingTagFound = true;
                    TagIsFound(this.NFCReader, existingTags[0]);
                    break;
                default: //fail
                    WriteLogToFile("In CheckForExisting.Found multiple tags");
                    this.ExistingTagFound = true;
                    args.DataOnTag = null;
                    args.DataOK = false;
                    args.ErrorMessage = "More than one tag was found." +
                        "Only one tag can be read/written to at a time.";

                    OnTagFound(args);
                    break;
            }
        }

        /// <summary>
        /// The Json.NET Error handler records each message and marks it handled, so deserialization
        /// continues instead of throwing; any recorded error discards the result.
        /// </summary>
        private RFIDCheckinObj ConvertJsonToCheckinObject(string readData, out string error)
        {
            var jsonErrors = new List<string>();
            error = "";
            var settings = new JsonSerializerSettings
            {
                Error = (sender, args) => {
                    jsonErrors.Add(args.ErrorContext.Error.Message);
                    args.ErrorContext.Handled = true;
                }
            };

            var thisObj = Newtonsoft.Json.JsonConvert
                .DeserializeObject<RFIDCheckinObj>(readData, settings);

            // Damaged JSON gives no object, so a partly read check-in is never taken as the band's.
            if(jsonErrors.Any())
            {
                error = string.Join(Environment.NewLine, jsonErrors);
                thisObj = null;
            }

            // Blank input replaces any JSON error text with this message.
            if (string.IsNullOrWhiteSpace(readData))
            {
                error = "No data was found on the band.";
            }

            return thisObj;
        }

        /// <summary>
        /// Appends the current culture's general date-time, a tab and the text to GoToTagsDebug.log
        /// in LogFilePath; exceptions are swallowed so logging cannot break tag handling.
        /// </summary>
        public void WriteLogToFile(string text)
        {
            //useful to find what happens when
            if(this.LogToFile)
            {
                try
                {
                    File.AppendAllText(Path.Combine(this.LogFilePath, "GoToTagsDebug.log"),
                        string.Format("{0:G}\t{1}{2}", DateTime.Now, text, Environment.NewLine));
                }
                catch (Exception)
                {
                    //ignore 
               }
            }
        }

        /// <summary>
        /// Method attempts to GetTagReader and handles any error that occurs. An error will be thrown if
        /// a Reader device ebcomes disconnected during runtime for example - GetTagReader returns null if there
        /// are no devices connected
        /// Returns an error message. This must be blank for the function to be a success. If this is not blank there is a problem connecting
        /// the RFID Reader.
        /// </summary>
        private Device GetGoTagReader(out string err)
        {
            // Exactly one device is required: zero or several give null with a message, and
            // Initialise treats null as failure.
            err = "";
            try
            {
                var devices = DeviceManager.Instance.GetDevices();

                switch (devices.Count())
                {
                    case 0:
                        err = "No RFID reader/writer can be found connected to this machine.";
                        return null;
                    case 1:
                        return devices.Single();
                    default:
                        err = "More than one RFID reader/writer has been detected connected to this machine.";
                        return null;
                }
            }
            catch (Exception ex)
            {
                err = string.Format("Unexpected error with RFID Reader: {0}", ex.GetBaseException().Message);
                return null;
            }
        }
      
        /// <summary>
        /// Writes a single MIME record of type application/json holding the UTF-8 JSON, the layout
        /// ReadData expects as record 0. A locked tag is not touched, and an unformatted tag is
        /// formatted first when the SDK allows it.
        /// </summary>
        private bool WriteData(Device device, TagInformation tagInfo, string tagJsonData, out string err)
        {
            err = "";
            try
            { 
                using (var ndefTag = NdefTechnology.Connect(device, tagInfo))
                {
                    var tag = ndefTag.Tag;
                    if (!tag.Locked)
                    {
                        if (ndefTag.CanFormat && tag.Formatted == false)
                            ndefTag.Format();

                        var tagBytes = Encoding.UTF8.GetBytes(tagJsonData);
                        var record = new NdefMimeRecord("application/json", tagBytes);
                        var message = new NdefMessage(new NdefRecord[] { record });
                        ndefTag.WriteNdefMessage(message);
                        return true;
                    }
                    err = "The tag has been locked, so cannot be written to.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                err = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// WriteAndReadTag writes TagData and then verifies it by reading back; ReadTagOnly reads
        /// and parses whatever the tag holds.
        /// </summary>
        public enum RFIDReaderMode
        {
            WriteAndReadTag,
            ReadTagOnly
        }

    }
}
