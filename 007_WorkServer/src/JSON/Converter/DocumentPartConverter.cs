/*
 * Maps a stored document part to its JSON form, copying id, name and revision and naming the part
 * type.
 */
using System;
using OnlineBase.Converter;
using OnlineBase.JSON;
using OnlineBase.Model;
using StorageBase.Db.Model;

namespace WorkServer.JSON.Converter
{
	public class DocumentPartConverter : JsonConverter<WorkServer.Db.Model.DocumentPart>
	{
		public override IJSONBase ConvertToJson(WorkServer.Db.Model.DocumentPart part)
		{
			// Any PartType other than bin is reported as "xml".
			var jsDocPart = new JSONDocumentPart
			{
				Id = part.Id,
				Name = part.Name,
				Revison = part.Revision,
				Type = part.PartType == PartType.bin ? "bin" : "xml"
				
			};
			return jsDocPart;
		}
	}
}
