/*
 * Turns a stored document into a JSONDocument carrying its metadata and its parts, each part
 * converted through the shared converter factory.
 */
using System;
using System.Text;
using OnlineBase.Converter;
using OnlineBase.JSON;
using WorkServer.Db.Action;
using WorkServer.Db.Model;

namespace WorkServer.JSON.Converter
{
	public class DocumentConverter : JsonConverter<Document>
	{
		public override IJSONBase ConvertToJson(Document doc)
		{
			// Access is not set here and keeps its enum default.
			var jsDoc = new JSONDocument
			{
				Id = doc.Id,
				Name = doc.Name,
				Revision = doc.Revision,
				Owner = doc.Owner,
				LastModified = doc.ModifyDate
			};

			var act = new DocumentAction(doc);

			foreach (var part in act.GetDocumentParts())
			{
				// Deleted parts are skipped, so only live parts reach the output.
				if (part.State == DocumentPart.StateType.deleted)
				{
					continue;
				}
				// The cast relies on the factory mapping DocumentPart to DocumentPartConverter.
				var jsPart = (JSONDocumentPart) JsonConverterFactory.Instance.Convert(part);
				jsDoc.Parts.Add(jsPart);
			}

			return jsDoc;
		}
	}
}
