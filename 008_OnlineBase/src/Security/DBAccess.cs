namespace OnlineBase.Security
{
	/// <summary>
	/// Database Access control class. 
	/// Inheritting classes can implement theyr custom 
	/// access right logic.
	/// </summary>
	public class DBAccess
	{
		/// <summary>
		/// Is object is viewable in main listing.
		/// </summary>
		public bool AllowView { get; protected set; }
		/// <summary>
		/// Is new object can be created.
		/// </summary>
		public bool AllowInsert { get; protected set; }
		/// <summary>
		/// Is object can be changed.
		/// </summary>
		public bool AllowUpdate { get; protected set; }
		/// <summary>
		/// Is object can be deleted.
		/// </summary>
		public bool AllowDelete { get; protected set; }

		/// <summary>
		/// Every right defaults to false, so an instance built with no arguments denies all four
		/// operations.
		/// </summary>
		public DBAccess(bool allowview = false, bool allowinsert = false, bool allowupdate = false, bool allowdelete = false)
		{
			this.AllowView = allowview;
			this.AllowInsert = allowinsert;
			this.AllowUpdate = allowupdate;
			this.AllowDelete = allowdelete;
		}

		#region Exceptions
		public class SecurityException : System.Exception
		{
			/// <summary>
			/// The message names the object's runtime type, or is empty when no object is given.
			/// </summary>
			public SecurityException(ISecurityEnabled obj) : base(obj != null ? "Object: " + obj.GetType() : "") { }
		}
		public class ViewNotAllowed : SecurityException
		{
			public ViewNotAllowed(ISecurityEnabled obj) : base(obj) { }
		}
		public class InsertNotAllowed : SecurityException
		{
			public InsertNotAllowed(ISecurityEnabled obj) : base(obj) { }
		}
		public class UpdateNotAllowed : SecurityException
		{
			public UpdateNotAllowed(ISecurityEnabled obj) : base(obj) { }
		}
		public class DeleteNotAllowed : SecurityException
		{
			public DeleteNotAllowed(ISecurityEnabled obj) : base(obj) { }
		}
		public class ShareNotAllowed : SecurityException
		{
			public ShareNotAllowed(ISecurityEnabled obj) : base(obj) { }
		}

		/// <summary>
		/// Raised with the same message form as the other security errors; the type alone tells the
		/// caller which rule was broken.
		/// </summary>
		public class NoAccessToForeignGroup : SecurityException
		{
			public NoAccessToForeignGroup(ISecurityEnabled obj) : base(obj) { }
		}

		#endregion
	}

}
