/*
 * Holds an owner's profile as private fields with get/set method pairs and no validation; strings
 * are stored as given except gender, which is kept lower-cased, and numeric fields read 0 until
 * set.
 */
using System;
using System.Globalization;

namespace TalleRix.Core
{
    public class LBOwnerMetadata
    {
        String owner;
        String fname;
        String lname;
        String birthDate;
        String gender;
        /// <summary>
        /// Height and weight carry no unit here; the class only stores the values.
        /// </summary>
        Double height;
        Double weight;
        /// <summary>
        /// standingDesk and appRated are plain ints, with no range enforced by this class.
        /// </summary>
        int standingDesk;
        int appRated;
        /// <summary>
        /// Stored as set; it is not derived from birthDate.
        /// </summary>
        int age;

        public int GetAppRated()
        {
            return appRated;
        }

        public String GetOwner()
        {
            if (owner == null) { return null; }
            return this.owner;
        }

        public void SetOwner(String owner)
        {
            // Convert.ToString of a string returns that same string, so the owner is stored as
            // given, null included.
            this.owner = Convert.ToString(owner, CultureInfo.InvariantCulture);
        }

        public String GetFname()
        {
            if (fname == null) { return null; }
            return this.fname;
        }

        public void SetFname(String fname)
        {
            this.fname = fname;
        }

        public String GetLname()
        {
            if (lname == null) { return null; }
            return this.lname;
        }

        public void SetLname(String lname)
        {
            this.lname = lname;
        }

        public String GetBirthDate()
        {
            if (birthDate == null) { return null; }
            return this.birthDate;
        }

        public void SetBirthDate(String birthDate)
        {
            this.birthDate = birthDate;
        }

        /// <summary>
        /// Lower-cases again on read; returns null until a non-null gender has been set.
        /// </summary>
        public String GetGender()
        {
            if (gender == null) { return null; }
            return this.gender.ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null argument is ignored, keeping the previous gender rather than clearing it.
        /// </summary>
        public void SetGender(String gender)
        {
            if (gender != null)
                this.gender = gender.ToLower(CultureInfo.InvariantCulture);
        }

        public Double GetHeight()
        {
            return this.height;
        }

        public void SetHeight(Double height)
        {
            this.height = height;
        }

        public Double GetWeight()
        {
            return this.weight;
        }

        public void SetWeight(Double weight)
        {
            this.weight = weight;
        }

        public int GetStandingDesk()
        {
            return this.standingDesk;
        }

        public void SetStandingDesk(int standingDesk)
        {
            this.standingDesk = standingDesk;
        }

        public void SetAppRated(int value)
        {
            this.appRated = value;
        }
        public int GetAge()
        {
            return age;
        }
        public void SetAge(int value)
        {
            age = value;
        }
    }
}
