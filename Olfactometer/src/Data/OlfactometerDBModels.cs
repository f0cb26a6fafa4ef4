/*
 * Data models filled from the database web service with Json.NET. ModelBase gives every model an
 * ID, an active flag, equality by ID and the API path suffix its type is fetched from. DeviceModel
 * holds a CalibrationSet whose JSON text is turned, on demand, into a dictionary of single
 * calibrations keyed by Id. Panelist and sample models map snake_case service fields onto
 * properties.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Olfactometer.Data
{
    public class CalibrationSet : ModelBase 
    {

        public override string WebAPISuffix
        {
            get { return ""; }
        }

        public string Json_Data { get; set; }
        public DateTime Valid_To { get; set; }

        /// <summary>
        /// Deserializes Json_Data anew on every call, so changes to the text show up in the next
        /// result. Entries that share an Id collapse to the last one in the list.
        /// </summary>
        public Dictionary<int, SingleCalibration> Calibration_Data()
        {
            var ret = new Dictionary<int, SingleCalibration>();
            var calibrations = JsonConvert.DeserializeObject<List<SingleCalibration>>(Json_Data);
            foreach (var sc in calibrations)
            {
                ret[sc.Id] = sc;
            }
            return ret;
        }

        /// <summary>
        /// The api url of a single calibration entry
        /// </summary>
        /// <param name="primaryKey"></param>
        /// <returns></returns>
        public static string SingleItemURL(int primaryKey)
        {
            // Builds the path from the key alone, e.g. 7 gives "/rst/calibrations/7/".
            return String.Format("/rst/calibrations/{0}/", primaryKey);
        }
    }

    public class DeviceModel : ModelBase
    {

        public override string WebAPISuffix
        {
            get { return "/rst/deviceswithcalib/"; }
        }

        public string Name { get; set; }
        public string Serial_No { get; set; }

        public CalibrationSet Calibration { get; set; }

        /// <summary>
        /// Throws InvalidOperationException when the device has no calibration set; otherwise
        /// returns the dictionary freshly parsed by Calibration_Data.
        /// </summary>
        public Dictionary<int, SingleCalibration> ParseCalibration()
        {
            if (Calibration == null)
            {
                throw new InvalidOperationException("no calibrations present for device " + Serial_No);
            }

            var calDic = Calibration.Calibration_Data();
            if (calDic == null)
                throw new InvalidOperationException("Failed to parse calibration data for {0}");
            return calDic;
        }

        public override string ToString()
        {
            return Name + " " + Serial_No;
        }
    }

    /// <summary>
    /// Base class for model object retrieved from the DB Service
    /// </summary>
    public abstract class ModelBase
    {
        public abstract string WebAPISuffix { get; }

        public long ID { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Equality rests on ID only and does not check the concrete type, so a panelist and a
        /// sample with the same ID count as equal. GetHashCode uses the same ID, which keeps hash
        /// sets and dictionaries consistent with Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as ModelBase;
            if (item == null)
                return false;
            return (item.ID == ID);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }
    }

    public class PanelistModel : ModelBase
	{
        [JsonProperty("first_name")]
		public string FirstName { get; set; }

        [JsonProperty("last_name")]
		public string LastName { get; set; }

        public bool Qualified { get; set; }

        public string Gender { get; set; }

        [JsonProperty("shorthand")]
		public string ShortHand { get; set; }

	    public int? Seat { get; set; }


        /// <summary>
		/// firstname lastname
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return FirstName + " " + LastName;
		}

        /// <summary>
        /// Kept out of JSON so the route never appears among the serialized panelist fields.
        /// </summary>
        [JsonIgnore]
        public override string WebAPISuffix
	    {
            get { return "/rst/panelists/"; }
	    }
	}


	public class SampleModel : ModelBase
	{
	    public override string WebAPISuffix
	    {
	        get { return "/rst/allsamples/?control=True"; }
	    }

		public string Name { get; set; }

		public string Contained_In { get; set; }
		/// <summary>
		/// A sample is a reference exactly when it names a cylinder; subclasses may override this.
		/// </summary>
		public virtual bool IsReference { get { return Cylinder!= null; } }
		public string Project { get; set; }

        /// <summary>
        /// This is the @ref="cylinder/{id}/"  of cylinder 
        /// </summary>
        public string Cylinder { get; set; }


	    [JsonProperty("total_dilution")]
	    public double TotalDilution { get; set; }

        [JsonProperty("concentration")]
        public double? Concentration { get; set; }


		public override string ToString()
		{
			// E.g. Name "X" with no cylinder gives "X (Odour)"; with a cylinder, its reference
			// text replaces Odour.
			return Name + " (" + (IsReference ? Cylinder : "Odour") + ")";
		}

	}
}
