/*
 * Holds registration details, reports whether every field is filled in, and builds a key string
 * from the fields plus today's date.
 */
using System;
using System.Globalization;
using System.Text;

namespace LANTAVIA
{
	public class RegistrationDetails
	{
		public int Number { get; private set; }
		/// <summary>
		/// These defaults are always overwritten by the constructor; a null passed for a text field
		/// makes IsValid throw on Trim.
		/// </summary>
		public string Name { get; private set; } = "DEMO VERSION";
		public string Phone { get; private set; } = "";
		public string Email { get; private set; } = "";

		public bool IsValid { get { return this.Number > 0 && this.Name.Trim().Length > 0 && this.Phone.Trim().Length > 0 && this.Email.Trim().Length > 0; } }

		public RegistrationDetails(int number, string name, string phone, string email)
		{
			this.Name = name;
			this.Number = number;
			this.Phone = phone;
			this.Email = email;
		}

		public byte[] Key
		{
			get
			{
				return System.Text.Encoding.ASCII.GetBytes(KeyString);
			}
		}

		public string KeyString
		{
			get
			{
				// The date uses the full month name in the invariant culture, and the clock is
				// read on each call, so Key and KeyString change from one day to the next.
				return (Number.ToString() + Name + Phone + Email + DateTime.Now.ToString("dd/MMMM/yyyy", CultureInfo.InvariantCulture)).Replace(" ", "").ToUpper();
			}
		}
	}
}
