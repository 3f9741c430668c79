/*
 * Input for creating an account: license key and count, company, up to two users, language,
 * application, purpose, domain, and optional expiry and license id.
 */
using System;

namespace OnlineBase.Models
{
	public class CreateAccountModel
	{
		public string LicenseKey { get; set; }
		public int Count { get; set; }

		public string CompanyName { get; set; }

		public string User1Name { get; set; }

		/// <summary>
		/// Only User1Email carries the EmailAddress validation attribute; User2Email and SalesEmail
		/// do not.
		/// </summary>
		[System.ComponentModel.DataAnnotations.EmailAddress]
		public string User1Email { get; set; }

		public string Language { get; set; }

		public string User2Name { get; set; }

		public string User2Email { get; set; }

		public Applications Application { get; set; }

		public Purpose Purpose { get; set; }

		public string Domain { get; set; }

		public DateTime? ExpireDate { get; set; }

		public Guid? License_Id { get; set; }

		public string SalesEmail { get; set; }
	}
}
