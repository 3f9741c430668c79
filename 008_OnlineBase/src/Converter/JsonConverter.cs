/*
 * Typed base for model-to-JSON converters: Convert casts to T before calling ConvertToJson, and
 * GetFromType supplies T as the registry key.
 */
using System;
using OnlineBase.JSON;
using OnlineBase.Model;

namespace OnlineBase.Converter
{
	public abstract class JsonConverter<T> : ModelConverter<IModelBase, IJSONBase> where T : IModelBase
	{
		public abstract IJSONBase ConvertToJson(T from);

		public IJSONBase Convert(IModelBase from)
		{
			return ConvertToJson((T) from);
		}

		public Type GetFromType()
		{
			return typeof(T);
		}
	}
}
