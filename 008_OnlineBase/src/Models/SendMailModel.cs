/*
 * Recipient details for a mail: address, name, customer id, language and application.
 */
using System;

namespace OnlineBase.Models
{
	public class SendMailModel
	{
		public string Email { get; set; }

		public string Name { get; set; }

		public Guid CustomerId { get; set; }

		public string Language { get; set; }

		public Applications Application { get; set; }
	}
}
