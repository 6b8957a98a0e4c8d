/*
 * Tests the RFID check-in model on its own and drives the RFID controller singleton against an
 * in-memory GoToTags Device. For the listening tests, the device and Initialised flag are
 * installed through reflection, tags are placed on the reader, and every TagFound event the
 * controller raises is collected into a list. Each test gets a new class instance, so the
 * constructor subscribes the handler and Dispose unsubscribes it and clears Initialised. Listen
 * asserts that StartListenForTag raised exactly one event by the time it returns, so tags are put
 * down before listening starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using GoToTags.Nfc;
using GoToTags.Nfc.Devices;
using GoToTags.Nfc.Ndef;
using WelraRix.RFIDCheckin;
using Xunit;
using Mode = WelraRix.RFIDCheckin.RFIDControllerGoToTags.RFIDReaderMode;

namespace WelraRix.Tests
{
    /// <summary>
    /// xUnit calls Dispose after each test, which undoes what the test did to the shared
    /// controller.
    /// </summary>
    public class RfidTests : IDisposable
    {
        /// <summary>
        /// Expected message when a write is refused; the test swaps CRLF for Environment.NewLine
        /// before comparing.
        /// </summary>
        private const string WriteError = "There was an unexpected error writing to the tag:\r\nMake sure you are leaving the tag on the reader for long enough.";
        /// <summary>
        /// The same instance serves every test, so handlers and private properties set here persist
        /// unless Dispose undoes them.
        /// </summary>
        private readonly RFIDControllerGoToTags _Controller = RFIDControllerGoToTags.Instance;
        /// <summary>
        /// A new device per test instance, so tags placed on it are not seen by another test.
        /// </summary>
        private readonly Device _Reader = new Device();
        /// <summary>
        /// Every TagFound event raised while this test runs, in order of arrival.
        /// </summary>
        private readonly List<RFIDControllerGoToTags.TagFoundEventArgs> _Found = new List<RFIDControllerGoToTags.TagFoundEventArgs>();

        public RfidTests()
        {
            _Controller.TagFound += Found;
        }

        public void Dispose()
        {
            // Unsubscribing stops events from later tests reaching this instance's list, and
            // clearing Initialised leaves the next test with an uninitialised controller unless it
            // sets the flag itself.
            _Controller.TagFound -= Found;
            Set("Initialised", false);
        }

        private void Found(object sender, RFIDControllerGoToTags.TagFoundEventArgs e)
        {
            _Found.Add(e);
        }

        private void Set(string property, object value)
        {
            // Sets a non-public instance property by reflection; a misspelt name makes GetProperty
            // return null and the call throw NullReferenceException.
            typeof(RFIDControllerGoToTags).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_Controller, value);
        }

        /// <summary>The licence refuses every key, so the test puts the reader in place as Initialise would past it.</summary>
        private TagInformation[] BehindTheLicence(params TagInformation[] tags)
        {
            Set("NFCReader", _Reader);
            Set("Initialised", true);
            // Tags are placed before any Listen call, and the array is returned so a test can
            // reconnect to a placed tag afterwards.
            foreach (var tag in tags)
                _Reader.PutTag(tag);
            return tags;
        }

        private static RFIDCheckinObj Guest()
        {
            // The ID 42 and the names are what the JSON test expects under the keys D, E and F.
            var guest = new RFIDCheckinObj { TourBookPersonID = 42, FirstName = "Ann", LastName = "Lee", Age = 30, WeightKg = 70, CountryCode = "NZ" };
            guest.AddMedicalCode("ASTHMA");
            string error;
            // The first booking's check-in code sets the 'AB' prefix that later bookings must
            // share.
            Assert.True(guest.AddBooking(7, "AB123-7", new DateTime(2026, 12, 14, 9, 30, 0), out error));
            return guest;
        }

        private RFIDControllerGoToTags.TagFoundEventArgs Listen(RFIDCheckinObj checkin, Mode mode)
        {
            string error;
            Assert.True(_Controller.StartListenForTag(checkin, mode, out error));
            // Assert.Single both checks that one event arrived and returns it, so a second Listen
            // in the same test needs _Found cleared first.
            return Assert.Single(_Found);
        }

        [Fact]
        public void Booking_keeps_one_product_group_a_band_and_updates_its_own_TourBookID()
        {
            var guest = Guest();
            string error;
            // Refused because the band already holds a booking whose code starts with AB.
            Assert.False(guest.AddBooking(8, "CD1-1", DateTime.Now, out error));
            Assert.Equal("Only bookings that start with the checkin code 'AB' can be added to this band.", error);
            // Booking ID 7 again, so this replaces the first booking rather than adding one: AB123
            // disappears from the display codes and the time becomes 14:05:00.
            Assert.True(guest.AddBooking(7, "AB999-2", new DateTime(2025, 1, 2, 14, 5, 0), out error));
            Assert.True(guest.AddBooking(9, "AB5-1", new DateTime(2026, 12, 14, 11, 0, 0), out error));
            // Display codes keep the part before the dash, each followed by a tab.
            Assert.Equal("AB999\tAB5\t", guest.GetCheckinDisplayCodes());
            Assert.Contains("Time:\t\t\t\t14:05:00", guest.HumanReadableFormat);
        }

        [Fact]
        public void Medical_codes_refuse_duplicates_and_NONE_alone_counts_nothing()
        {
            var guest = new RFIDCheckinObj();
            Assert.True(guest.AddMedicalCode("none"));
            // The second "none" is a duplicate and is refused.
            Assert.False(guest.AddMedicalCode("none"));
            // "none" on its own counts as zero conditions; once ASTHMA is added both codes are
            // counted, giving 2.
            Assert.Equal(0, guest.NumberMedicalConditions());
            Assert.True(guest.AddMedicalCode("ASTHMA"));
            Assert.Equal(2, guest.NumberMedicalConditions());
            Assert.Equal("none|ASTHMA", guest.MedicalCodeList("|"));
        }

        [Fact]
        public void HumanReadableFormat_lists_the_guest_and_the_bookings()
        {
            // Booking lines come before the personal lines; CRLF is converted to the platform
            // newline before comparing.
            var expected = "Book Person ID:\t42\r\nBooking 1:\r\n\tBooking ID:\t\t7\r\n\tCheckIn Code:\tAB123-7\r\n\tTime:\t\t\t\t09:30:00\r\n" +
                "First Name:\tAnn\r\nLast Name:\tLee\r\nAge:\t\t\t30\r\nWeight:\t\t70 kg\r\nCountry:\t\tNZ\r\nMedical:\t\tASTHMA\r\n";
            Assert.Equal(expected.Replace("\r\n", Environment.NewLine), Guest().HumanReadableFormat);
            Assert.Equal("AB123\t", Guest().GetCheckinDisplayCodes());
        }

        [Fact]
        public void Initialise_is_refused_at_the_licence()
        {
            string error;
            // The key is refused, so Initialise fails and a later StartListenForTag reports the
            // reader as uninitialised.
            Assert.False(_Controller.Initialise(false, ".", "any key", out error));
            Assert.Equal("The licence key for RFID SDK is incorrect.The licence key was refused.You will not be able to use RFID.", error);
            Assert.False(_Controller.StartListenForTag(Guest(), Mode.WriteAndReadTag, out error));
            Assert.StartsWith("The RFID reader has not been initialised correctly.", error);
        }

        [Theory]
        [InlineData("Ann")]
        [InlineData("M\u0101rama")]
        public void Band_is_written_as_short_keyed_json_and_read_back(string firstName)
        {
            // Index 0 is the only tag, and it is kept so the test can read its raw NDEF payload
            // after the write.
            var band = BehindTheLicence(new TagInformation())[0];
            var guest = Guest();
            guest.FirstName = firstName;
            var found = Listen(guest, Mode.WriteAndReadTag);
            Assert.True(found.DataOK);
            Assert.Equal(guest.HumanReadableFormat, found.DataOnTag.HumanReadableFormat);
            using (var ndef = NdefTechnology.Connect(_Reader, band))
            {
                // The first record's payload is decoded as UTF-8; the macron name checks that
                // non-ASCII text survives the round trip.
                var json = Encoding.UTF8.GetString(ndef.GetNdefMessage().NdefRecords[0].Payload);
                Assert.StartsWith("{\"D\":42,\"E\":\"" + firstName + "\",\"F\":\"Lee\"", json);
            }
        }

        [Fact]
        public void Read_only_gives_the_band_s_check_in()
        {
            BehindTheLicence(new TagInformation());
            Listen(Guest(), Mode.WriteAndReadTag);
            // Clearing the write's event lets the read's single event be asserted.
            _Found.Clear();
            // An empty check-in is passed because in read-only mode the data comes from the band,
            // as the next assertion shows.
            var found = Listen(new RFIDCheckinObj(), Mode.ReadTagOnly);
            Assert.True(found.DataOK);
            Assert.Equal(Guest().HumanReadableFormat, found.DataOnTag.HumanReadableFormat);
            string error;
            // The object read back still accepts only AB codes, so the prefix is restored from the
            // band.
            Assert.True(found.DataOnTag.AddBooking(7, "AB777-1", DateTime.Now, out error));
            Assert.False(found.DataOnTag.AddBooking(8, "CD1-1", DateTime.Now, out error));
            Assert.Equal("Only bookings that start with the checkin code 'AB' can be added to this band.", error);
        }

        [Fact]
        public void Empty_band_has_no_data()
        {
            BehindTheLicence(new TagInformation());
            var found = Listen(new RFIDCheckinObj(), Mode.ReadTagOnly);
            Assert.False(found.DataOK);
            Assert.Contains("No data was found on the band.", found.ErrorMessage);
        }

        [Fact]
        public void Locked_tag_is_not_written()
        {
            // A locked tag makes the write fail with the write error, not the no-data error.
            BehindTheLicence(new TagInformation { Locked = true });
            var found = Listen(Guest(), Mode.WriteAndReadTag);
            Assert.False(found.DataOK);
            Assert.Equal(WriteError.Replace("\r\n", Environment.NewLine), found.ErrorMessage);
        }

        [Fact]
        public void Two_tags_on_the_reader_are_refused()
        {
            // Both tags are on the reader when listening starts, and the attempt is refused as a
            // whole.
            BehindTheLicence(new TagInformation(), new TagInformation());
            var found = Listen(Guest(), Mode.WriteAndReadTag);
            Assert.False(found.DataOK);
            Assert.Equal("More than one tag was found.Only one tag can be read/written to at a time.", found.ErrorMessage);
        }

        [Fact]
        public void Tag_touched_before_any_check_in_was_set_has_no_data_to_write()
        {
            // No tags yet: the tag must arrive only after the handler is wired by hand.
            BehindTheLicence();
            Set("TagData", null);
            _Controller.ReaderMode = Mode.WriteAndReadTag;
            var handler = typeof(RFIDControllerGoToTags).GetMethod("NFCReader_TagFound", BindingFlags.NonPublic | BindingFlags.Instance);
            // The controller's private NFCReader_TagFound is bound to the device's event directly,
            // so the tag reaches it with TagData null, without StartListenForTag being called.
            _Reader.TagFound += (TagFoundEventHandler)Delegate.CreateDelegate(typeof(TagFoundEventHandler), _Controller, handler);
            _Reader.StartListenTags();
            _Reader.PutTag(new TagInformation());
            var found = Assert.Single(_Found);
            Assert.False(found.DataOK);
            Assert.Equal("No data has been set to write to the tag.", found.ErrorMessage);
        }
    }
}
