/*
 * Keeps a registry of converters keyed by the source type each reports, and converts an object by
 * looking up the converter for its runtime type. The generic factory matches the exact type only.
 * The JSON specialization is a lazily created process-wide singleton that also tries the immediate
 * base type. Clear empties and drops that singleton, so the next Instance access starts with no
 * converters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OnlineBase.JSON;
using OnlineBase.Model;

namespace OnlineBase.Converter
{
	public class ModelConverterFactory<FROM, TO>
	{
		protected readonly Dictionary<Type, ModelConverter<FROM, TO>> converters = new Dictionary<Type, ModelConverter<FROM, TO>>();

		public virtual TO Convert(FROM obj)
		{
			Type type = this.FindTypeBasedOnObject(obj);
			ModelConverter<FROM, TO> converter = this.Converter(type);

			if (converter != null)
				return converter.Convert(obj);

			return default(TO);
		}

		public virtual ModelConverter<FROM, TO> Converter(Type type)
		{
			if (this.converters.ContainsKey(type))
				return this.converters[type];

			return null;
		}

		public virtual void RegisterConverter(ModelConverter<FROM, TO> converter)
		{
			// The first registration wins: a second converter for the same type is ignored rather
			// than replacing the first.
			if (this.converters.ContainsKey(converter.GetFromType()))
				return;

			this.converters.Add(converter.GetFromType(), converter);
		}
        public bool ContainsConverterForType(System.Type type)
        {
            return this.converters.ContainsKey(type);
        }
		protected virtual Type FindTypeBasedOnObject(object obj)
		{
			return obj.GetType();
		}
	}

	public class JsonConverterFactory : ModelConverterFactory<IModelBase, IJSONBase>
	{
		private static JsonConverterFactory theoneandonly;

		public static JsonConverterFactory Instance
		{
			get
			{
				if (theoneandonly == null)
					theoneandonly = new JsonConverterFactory();

				return theoneandonly;
			}
		}


		public static void Clear()
		{
			if (theoneandonly != null)
			{
				theoneandonly.converters.Clear();
				theoneandonly = null;
			}
		}
        /// <summary>
        /// The lookup goes one level up only, so a converter registered for a grandparent type is
        /// not found, and Convert then returns null.
        /// </summary>
        public override ModelConverter<IModelBase, IJSONBase> Converter(Type type)
        {
            if (this.converters.ContainsKey(type))
                return this.converters[type];

            else if (this.converters.ContainsKey(type.BaseType))
                return this.converters[type.BaseType];
            else
                return null;
        }
    }
}
