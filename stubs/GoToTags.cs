// STAND-IN for the GoToTags NFC SDK (GoToTags.Nfc, .Nfc.Devices, .Nfc.Ndef, .Common.Licensing),
// which no registry serves. Only the members RFIDControllerGoToTags uses, plus Device.PutTag, by
// which a test or a try lays a band on the reader. The reader keeps each tag's records, so a band
// reads back what was written, and a locked tag refuses writing. The licence check refuses every
// key, always.
using System;
using System.Collections.Generic;
using System.Linq;
using GoToTags.Nfc;
using GoToTags.Nfc.Devices;
using GoToTags.Nfc.Ndef;

namespace GoToTags.Common.Licensing
{
    public sealed class LicenseManager
    {
        private static readonly LicenseManager instance = new LicenseManager();

        public static LicenseManager Instance { get { return instance; } }

        public void Unlock(string licenseKey)
        {
            throw new UnauthorizedAccessException("The licence key was refused.");
        }
    }
}

namespace GoToTags.Nfc
{
    /// <summary>A tag lying on a reader, and what it holds.</summary>
    public class TagInformation
    {
        public bool Locked { get; set; }
        public bool Formatted { get; internal set; }
        internal NdefRecord[] Records = new NdefRecord[0];
    }
}

namespace GoToTags.Nfc.Devices
{
    public delegate void TagFoundEventHandler(Device device, TagInformation tagInfo);

    public class Device
    {
        private readonly List<TagInformation> _Tags = new List<TagInformation>();
        private bool _Listening;

        public event TagFoundEventHandler TagFound;

        public bool HasTagBuzzer { get { return false; } }

        public void EnableTagBuzzer(bool enable)
        {
            throw new NotSupportedException("This reader has no buzzer.");
        }

        public void StartListenTags()
        {
            _Listening = true;
        }

        public TagInformation[] GetTags()
        {
            return _Tags.ToArray();
        }

        public void PutTag(TagInformation tag)
        {
            _Tags.Add(tag);
            if (_Listening && TagFound != null)
                TagFound(this, tag);
        }
    }

    public sealed class DeviceManager
    {
        private static readonly DeviceManager instance = new DeviceManager();
        private readonly Device _Reader = new Device();

        public static DeviceManager Instance { get { return instance; } }

        /// <summary>The readers connected: this stand-in's one.</summary>
        public IEnumerable<Device> GetDevices()
        {
            return new[] { _Reader };
        }
    }
}

namespace GoToTags.Nfc.Ndef
{
    public abstract class NdefRecord
    {
        protected NdefRecord(byte[] payload)
        {
            Payload = payload;
        }

        public byte[] Payload { get; private set; }

        internal abstract NdefRecord Copy();
    }

    public class NdefMimeRecord : NdefRecord
    {
        public NdefMimeRecord(string mimeType, byte[] payload) : base(payload)
        {
            MimeType = mimeType;
        }

        public string MimeType { get; private set; }

        internal override NdefRecord Copy()
        {
            return new NdefMimeRecord(MimeType, (byte[])Payload.Clone());
        }
    }

    public class NdefMessage
    {
        public NdefMessage(NdefRecord[] records)
        {
            NdefRecords = records;
        }

        public NdefRecord[] NdefRecords { get; private set; }
    }

    public sealed class NdefTechnology : IDisposable
    {
        private NdefTechnology(TagInformation tag)
        {
            Tag = tag;
        }

        /// <summary>Fails when the tag is no longer on the reader.</summary>
        public static NdefTechnology Connect(Device device, TagInformation tagInfo)
        {
            if (!device.GetTags().Contains(tagInfo))
                throw new InvalidOperationException("The tag is not on the reader.");
            return new NdefTechnology(tagInfo);
        }

        public TagInformation Tag { get; private set; }

        public bool CanFormat { get { return !Tag.Locked && !Tag.Formatted; } }

        public void Format()
        {
            if (!CanFormat)
                throw new InvalidOperationException("The tag cannot be formatted.");
            Tag.Formatted = true;
            Tag.Records = new NdefRecord[0];
        }

        /// <summary>An unformatted tag reads as an empty message.</summary>
        public NdefMessage GetNdefMessage()
        {
            return new NdefMessage(Tag.Records.Select(record => record.Copy()).ToArray());
        }

        public void WriteNdefMessage(NdefMessage message)
        {
            if (Tag.Locked || !Tag.Formatted)
                throw new InvalidOperationException(Tag.Locked ? "The tag is locked." : "The tag is not formatted.");
            Tag.Records = message.NdefRecords.Select(record => record.Copy()).ToArray();
        }

        public void Dispose()
        {
        }
    }
}
