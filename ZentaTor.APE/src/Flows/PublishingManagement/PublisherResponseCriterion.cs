using System;
using System.Diagnostics;
using System.Security.Cryptography;

using Independentsoft.Sip;

using ZentaTor.LogUtils;

using ZentaTor.APE.SipTransactionLayer;


namespace ZentaTor.APE.Flows.PublishingManagement
{
	/// <summary>
	/// Filters Publisher Instance messages
	/// </summary>
	public class PublisherResponseCriterion : ISipMessageSelectionCriterion
	{
		public const int TagGenSeed     = 0xf00000;  //  15'728'640
		public const int TagGenMaxValue = 0xffffff;  //  16'777'215
		private static readonly RandomNumberGenerator _Random = RandomNumberGenerator.Create();

		private string _CallId;
		private string _FromTag;


			/// <summary>
			/// Generates nice hex tags
			/// </summary>
			public static string GenerateTag()
			{
				byte[] bytes = new byte[4];
				// The lock serialises access to the single shared random generator.
				lock (_Random)
				{
					_Random.GetBytes(bytes);
				}
				// The remainder is below 0xffffff, so tags are at most six hex digits and have no
				// leading zeros. TagGenSeed is not used here.
				uint value = BitConverter.ToUInt32(bytes, 0) % (uint)TagGenMaxValue;
				return value.ToString("x");
			}


		/// <summary>
		/// From Tag
		/// </summary>
		public virtual string FromTag
		{
			get { return _FromTag; } 
			set { _FromTag = value; }
		}


		/// <summary>
		/// Call-Id
		/// </summary>
		public string CallId
		{
			get { return _CallId; }
			set	{ _CallId = value; }
		}


		/// <summary>
		/// Creates a To header.
		/// </summary>
		/// <param name="to_addr">URI that goes into &lt;&gt; of the To: header</param>
		/// <returns></returns>
		public virtual ContactInfo CreateToHeaderField(string to_addr)
		{
			// The warning is only logged; the address is still passed to ContactInfo, including a
			// null or empty one.
			if (string.IsNullOrEmpty(to_addr) || to_addr[0] != '<')
			{
				LogDetailLevel warning_level   = LogDetailLevel.Extended;
				EventLogEntryType warning_type = EventLogEntryType.Warning;

				// Fucked up enough that we should ignore if completely:
				if (string.IsNullOrEmpty(to_addr) || to_addr.Contains(";"))
				{
					warning_level = LogDetailLevel.Verbose;
					warning_type  = EventLogEntryType.Error;
				}

				// Have the user slap somebody over this or whine about it if necessary
				// (Adhere to the offending party's local LogDetailLevel for this)
				ApplicationLog<ApeLogCategories>.WriteEntry(
					to_addr == null ? "CreateToHeaderField(null) called" : "Parsing ambiguously specified name-addr \"" + to_addr + "\" - it's probably missing angle brackets",
					warning_level, ApeLogCategories.SipTransactionLayer, 0, warning_type);
			}

			ContactInfo to_header_field = new ContactInfo(to_addr);

			return to_header_field;
		}


		/// <summary>
		/// Creates a From header.
		/// </summary>
		/// <param name="address">URI that goes into &lt;&gt; of the From header</param>
		/// <returns></returns>
		public virtual ContactInfo CreateFromHeaderField(string address)
		{
			if (string.IsNullOrEmpty(address) || address[0] != '<')
			{
				LogDetailLevel warning_level   = LogDetailLevel.Extended;
				EventLogEntryType warning_type = EventLogEntryType.Warning;

				// Fucked up enough that we should ignore if completely:
				if (string.IsNullOrEmpty(address) || address.Contains(";"))
				{
					warning_level = LogDetailLevel.Verbose;
					warning_type  = EventLogEntryType.Error;
				}

				// Have the user slap somebody over this or whine about it if necessary
				// (Adhere to the offending party's local LogDetailLevel for this)
				ApplicationLog<ApeLogCategories>.WriteEntry(
					address == null ? "CreateFromHeaderField(null) called" : "Parsing ambiguously specified name-addr \"" + address + "\" - it's probably missing angle brackets",
					warning_level, ApeLogCategories.SipTransactionLayer, 0, warning_type);
			}

			ContactInfo from_header_field = new ContactInfo(address);

			// Only the From header carries our tag; the To header is built without one.
			from_header_field.Tag = _FromTag;

			return from_header_field;
		}


		/// <summary>
		/// Configures the request with SIP message properties.
		/// </summary>
		/// <param name="request"></param>
		public void SetRequest(Request request)
		{
			// Re-wraps the address in angle brackets so URI parameters are not read as header
			// parameters.
			request.From   = CreateFromHeaderField("<" + request.From.Address + ">");
			request.To     = CreateToHeaderField("<" + request.To.Address + ">");

			request.CallID = _CallId;
		}


		/// <summary>
		/// Configures the response with SIP message properties.
		/// </summary>
		/// <param name="response"></param>
		public void SetResponse(Response response)
		{
			response.From   = CreateFromHeaderField("<" + response.From.Address + ">");
			response.To     = CreateToHeaderField("<" + response.To.Address + ">");
			
			response.CallID = _CallId;
		}


		/// <summary>
		/// Implements ISipMessageSelectionCriterion
		/// </summary>
		public bool IsMet(Request request)
		{
			PublisherResponseCriterion c2 = new PublisherResponseCriterion(request);

			// A match needs only Call-ID and From tag to be equal; CSeq and the To tag are
			// ignored.
			if (Equals(c2)) return true;
			return false;
		}


		/// <summary>
		/// Implements ISipMessageSelectionCriterion
		/// </summary>
		public bool IsMet(Response response)
		{
			PublisherResponseCriterion c2 = new PublisherResponseCriterion(response);

			return Equals(c2);
		}


		/// <summary>
		/// Casts criteria to PublisherResponseCriteria and evaluates equality of Call-Id and FromTag only.
		/// IsMet(Request) thereby matches the response coresponding with a request that has the current instance's CallId and FromTag,
		/// regardless of ToTag, CSeq or any other properties.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;

			if (!(obj is PublisherResponseCriterion)) return false;

			PublisherResponseCriterion given = obj as PublisherResponseCriterion;

			// Uses ordinal string equality, so tags that differ only in case do not match.
			return given._CallId == _CallId && given._FromTag == _FromTag;
		}


		/// <summary>
		/// Provides a proper hash code (not originally intended but quite useful for ViaResponseCriterion)
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Plain concatenation, so for example "ab"+"c" and "a"+"bc" give the same hash; this
			// is allowed because Equals still compares the fields separately.
			String this_s = _CallId + _FromTag;

			// With both fields null or empty, falls back to reference identity, so two such
			// instances are Equal but may hash differently.
			if (String.IsNullOrEmpty(this_s)) return base.GetHashCode();

			return this_s.GetHashCode();
		}


		/// <summary>
		/// Default ctor.
		/// </summary>
		public PublisherResponseCriterion()
		{
			// Call-ID is the unsigned tick count, a literal marker and a random tag, for example
			// "12345-APEUA-a3f09c".
			_CallId  = ((uint)Environment.TickCount).ToString() + "-APEUA-" + GenerateTag();
			_FromTag = GenerateTag();
		}


		/// <summary>
		/// Ctor by response
		/// </summary>
		/// <param name="response"></param>
		public PublisherResponseCriterion(Response response)
		{
			_CallId  = response.CallID;
			_FromTag = response.From.Tag;
		}


		/// <summary>
		/// Ctor by request
		/// </summary>
		/// <param name="request"></param>
		public PublisherResponseCriterion(Request request)
		{
			_CallId  = request.CallID;
			_FromTag = request.From.Tag;
		}


		/// <summary>
		/// Ctor - simple
		/// </summary>
		/// <param name="call_id"></param>
		/// <param name="from_tag"></param>
		public PublisherResponseCriterion(string call_id, string from_tag)
		{
			_CallId         = call_id;
			_FromTag        = from_tag;
		}


		public override String ToString()
		{
			return this.GetType().FullName;
		}
	}
}
