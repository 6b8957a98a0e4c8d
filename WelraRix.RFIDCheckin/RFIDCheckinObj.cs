/*
 * Holds one person's check-in data for an RFID band: identity, age, weight, country, medical codes
 * and the bookings the band admits to. Json.NET turns it into short JSON keyed by single letters,
 * the text written to and read back from the tag. The two private lists are included by their
 * JsonProperty attributes. They are changed only through AddBooking and AddMedicalCode and read
 * through the formatting members. BookingDetail.ProductGroupType is never serialized, so
 * AddBooking derives the group again from each stored check-in code.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelraRix.Base.Extensions;

namespace WelraRix.RFIDCheckin
{
    [Serializable()]
    public class RFIDCheckinObj
    {
        /// <summary>
        /// The letters D to K here, and A to C in BookingDetail, are the keys on the tag; changing
        /// one makes tags already written with it read back without that value.
        /// </summary>
        [JsonProperty(PropertyName = "D")]
        public int TourBookPersonID { get; set; }
        [JsonProperty(PropertyName = "E")]
        public string FirstName { get; set; }
        [JsonProperty(PropertyName = "F")]
        public string LastName { get; set; }
        [JsonProperty(PropertyName = "G")]
        public int Age { get; set; }
        [JsonProperty(PropertyName = "H")]
        public int WeightKg { get; set; }
        [JsonProperty(PropertyName = "I")]
        public string CountryCode { get; set; }
        [JsonProperty(PropertyName = "J")]
        private List<string> MedicalCodes { get; set; }
        [JsonProperty(PropertyName = "K")]
        private List<BookingDetail> BookingDetails { get; set; }

        /// <summary>
        /// A list holding only this code, in any letter case, counts as no medical conditions in
        /// NumberMedicalConditions.
        /// </summary>
        private const string MedicalConditionCode_None = "NONE";
        public RFIDCheckinObj()
        {
            this.MedicalCodes = new List<string>();
            this.BookingDetails = new List<BookingDetail>();
        }

        [Serializable()]
        public class BookingDetail
        {
            [JsonProperty(PropertyName = "A")]
            public int TourBookID { get; set; }
            [JsonProperty(PropertyName = "B")]
            public string CheckinCode { get; set; }
            [JsonProperty(PropertyName = "C")]
            public string ProductTime { get; set; }
            /// <summary>
            /// Not written to the tag, so it is null on every booking read back from a band and is
            /// only set by AddBooking.
            /// </summary>
            [JsonIgnore]
            public string ProductGroupType { get; set; }

            public BookingDetail()
            {

            }
        }

        public bool AddBooking(int tourBookID, string checkInCode, DateTime productTime,
            out string addError)
        {
            addError = "";
            var productGroupType = checkInCode._Left(2);

            // Rejects if any stored booking differs from the new group. For example, a band with
            // "AB..." bookings refuses a "CD..." code but accepts "AB...". The group is taken from
            // each stored check-in code, since a booking read back from the band has no
            // ProductGroupType.
            if(this.BookingDetails.Where(p=>p.CheckinCode._Left(2) != productGroupType).Any())
            {
                addError = string.Format("Only bookings that start with the checkin code '{0}' can be added to this band.",
                    this.BookingDetails.First().CheckinCode._Left(2));
                return false;
            }

            // A booking with the same TourBookID is updated in place rather than added again;
            // AddBooking itself never adds a second entry with one ID, which SingleOrDefault
            // relies on.
            var booking = this.BookingDetails.Where(p => p.TourBookID == tourBookID).SingleOrDefault();
            if(booking == null)
            {
                booking = new BookingDetail();
                this.BookingDetails.Add(booking);
            }
            booking.TourBookID = tourBookID;
            booking.CheckinCode = checkInCode;
            booking.ProductGroupType = productGroupType;
            // Only the time of day is kept and the date is dropped, so 14:30 on any day is stored
            // as "14:30:00".
            booking.ProductTime = productTime.TimeOfDay.ToString();
            return true;
        }

        public bool AddMedicalCode(string code)
        {
            // List.Contains compares with case-sensitive string equality, so "NONE" and "none"
            // count as two different codes.
            if (this.MedicalCodes.Contains(code))
                return false;  //error
            this.MedicalCodes.Add(code);
            return true;
        }

        /// <summary>
        /// Counts codes, treating a lone none code as zero: ["none"] gives 0, while ["NONE", "X"]
        /// gives 2 because the none code is not alone.
        /// </summary>
        public int NumberMedicalConditions()
        {
            var num = this.MedicalCodes.Count;
            //if there is a value it's in a none list, so set it to 0
            //otherwise it's genuine conditions required
            if (num == 1 && this.MedicalCodes[0].ToUpper() == MedicalConditionCode_None)
                return 0;

            return num;
        }

        /// <summary>
        /// Appends the separator after every code, then trims the end, so ["A","B"] with "|" builds
        /// "A|B|" and returns "A|B"; TrimEnd removes every trailing character found in the
        /// separator, not only one copy of it. An empty list gives "".
        /// </summary>
        public string MedicalCodeList(string seperator)
        {
            var fullString = "";
            foreach (var code in MedicalCodes)
            {
                fullString = fullString + code + seperator;
            }
            if (fullString.EndsWith(seperator))
                fullString = fullString.TrimEnd(seperator.ToCharArray());
            return fullString;
        }

        /// <summary>
        /// Builds a multi-line, tab-aligned summary, numbering bookings from 1 in list order;
        /// medical codes are joined with "|".
        /// </summary>
        public string HumanReadableFormat
        {
            get
            {
                var cnt = 1;
                var sb = new StringBuilder();
                sb.AppendFormat("Book Person ID:{0}{1}", "\t", this.TourBookPersonID).AppendLine();

                foreach(var bk in this.BookingDetails)
                {
                    sb.AppendFormat("Booking {0}:", cnt).AppendLine();
                    sb.AppendFormat("{0}Booking ID:{0}{0}{1}", "\t", bk.TourBookID).AppendLine();
                    sb.AppendFormat("{0}CheckIn Code:{0}{1}", "\t", bk.CheckinCode).AppendLine();
                    sb.AppendFormat("{0}Time:{0}{0}{0}{0}{1}", "\t", bk.ProductTime).AppendLine();
                    cnt++;
                }
                sb.AppendFormat("First Name:{0}{1}", "\t", this.FirstName).AppendLine();
                sb.AppendFormat("Last Name:{0}{1}", "\t", this.LastName).AppendLine();
                sb.AppendFormat("Age:{0}{0}{0}{1}", "\t", this.Age).AppendLine();
                sb.AppendFormat("Weight:{0}{0}{1} kg", "\t", this.WeightKg).AppendLine();
                sb.AppendFormat("Country:{0}{0}{1}", "\t", this.CountryCode).AppendLine();
                sb.AppendFormat("Medical:{0}{0}{1}", "\t", this.MedicalCodeList("|")).AppendLine();

                return sb.ToString();
            }
        }

        /// <summary>
        /// Keeps the text before the first '-' of each check-in code and follows each with a tab,
        /// so "AB12-3" becomes "AB12\t"; a code without '-' is kept whole, the result ends with a
        /// tab, and no bookings give "".
        /// </summary>
        public string GetCheckinDisplayCodes()
        {
            var sb = "";
            foreach (var bk in this.BookingDetails)
            {
                //need to remove the daybook number at the end of the checkin code
                var data = bk.CheckinCode.Split('-');
                sb += string.Format("{0}{1}", data[0], "\t");

            }
            return sb;
        }

    }
}
