/*
 * HTTP exception that also carries a numeric application error id. HandleException copies the id,
 * and an optional text, into response headers that cross-origin clients may read. Factory methods
 * build the common 409 cases.
 */
using System;
using System.Web;

namespace OnlineBase
{
	public class HttpExceptionEx : HttpException
	{
		/// <summary>
		/// Aliases share numeric values with the primary names, so QuotaExceded and
		/// STORAGE_QUOTAEXCEEDED are the same value, 25, in the header.
		/// </summary>
		public enum ExceptionIdEnum
		{
			NONE = 0,
			FILENAME_ALREADY_EXISTS = 1,
			FileAlreadyExist = FILENAME_ALREADY_EXISTS,
			INVALID_FILENAME =11,
            STORAGE_QUOTAEXCEEDED = 25,
            QuotaExceded = STORAGE_QUOTAEXCEEDED, Err091StorageQuotaExceeded = STORAGE_QUOTAEXCEEDED,
            DOCUMENT_NOT_FOUND = 26,
            PART_NOT_FOUND = 27,
            DOCUMENT_RELOADED = 28,
            // The client must reload the document it just opened.
            DocumentJustOpenend = DOCUMENT_RELOADED
		}
        public ExceptionIdEnum ExceptionId { get; private set; }
    	

		public HttpExceptionEx(int httpCode, String message, ExceptionIdEnum id = ExceptionIdEnum.NONE) : base(httpCode, message)
		{
            this.ExceptionId = id;
		}


        string ExceptionText;
		public void HandleException(HttpResponseBase response)
		{

            // The expose header is added every time so that browser scripts can read ExceptionId
            // and ExceptionText, even when neither header is sent.
            response.AddHeader("Access-Control-Expose-Headers", "ExceptionId, ExceptionText"); 
            // NONE (0) sends no id header, and FileAlreadyExist() sends "ExceptionId: 1".
            if (ExceptionId != ExceptionIdEnum.NONE)
            {
                response.AddHeader("ExceptionId", ((int)ExceptionId).ToString());
            }
            if (ExceptionText != null)
            {
                response.AddHeader("ExceptionText", ExceptionText);
            }
		}

	    public static HttpExceptionEx FileAlreadyExist()
	    {
	        return new HttpExceptionEx(409, "The File already exists", ExceptionIdEnum.FILENAME_ALREADY_EXISTS);
	    }

	    public static HttpExceptionEx InvalidFileName()
	    {
            return new HttpExceptionEx(409, "Invalid filename", ExceptionIdEnum.INVALID_FILENAME);
	    }
        public static HttpExceptionEx DocumentNotFound()
        {
            return new HttpExceptionEx(409, "Document not found", ExceptionIdEnum.DOCUMENT_NOT_FOUND);
        }
        
        public static HttpExceptionEx PartNotFound()
        {
            return new HttpExceptionEx(409, "Part not found", ExceptionIdEnum.PART_NOT_FOUND);
        }
		

		
	}
}
