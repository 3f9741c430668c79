// A stand-in for the DapperExtensions package (class mappers), written for this project: only the
// mapping members the project calls (ClassMapper<T> with Table/Map/Column/Key/Ignore/AutoMap,
// AutoClassMapper<T>, PluralizedAutoClassMapper<T>).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DapperExtensions.Mapper
{
	public enum KeyType
	{
		NotAKey,
		Identity,
		Guid,
		Assigned
	}

	public interface IPropertyMap
	{
		string Name { get; }
		string ColumnName { get; }
		bool Ignored { get; }
		KeyType KeyType { get; }
		PropertyInfo PropertyInfo { get; }
	}

	public class PropertyMap : IPropertyMap
	{
		public PropertyMap(PropertyInfo propertyInfo)
		{
			PropertyInfo = propertyInfo;
			ColumnName = propertyInfo.Name;
		}

		public string Name { get { return PropertyInfo.Name; } }
		public string ColumnName { get; private set; }
		public bool Ignored { get; private set; }
		public KeyType KeyType { get; private set; }
		public PropertyInfo PropertyInfo { get; private set; }

		public PropertyMap Column(string columnName) { ColumnName = columnName; return this; }
		public PropertyMap Key(KeyType keyType) { KeyType = keyType; return this; }
		public PropertyMap Ignore() { Ignored = true; return this; }
	}

	public interface IClassMapper
	{
		string TableName { get; }
		IList<IPropertyMap> Properties { get; }
		Type EntityType { get; }
	}

	public class ClassMapper<T> : IClassMapper where T : class
	{
		public ClassMapper()
		{
			Properties = new List<IPropertyMap>();
			TableName = typeof(T).Name;
		}

		public string TableName { get; protected set; }
		public IList<IPropertyMap> Properties { get; private set; }
		public Type EntityType { get { return typeof(T); } }

		public virtual void Table(string tableName)
		{
			TableName = tableName;
		}

		protected PropertyMap Map(Expression<Func<T, object>> expression)
		{
			var map = new PropertyMap(ReflectionHelper.GetProperty(expression));
			Properties.Add(map);
			return map;
		}

		/// <summary>
		/// Maps every readable and writable property of a simple type that is not mapped yet. When no key
		/// is mapped, a property named Id becomes the key: Guid for a Guid, Identity for an integer,
		/// Assigned otherwise.
		/// </summary>
		protected virtual void AutoMap()
		{
			bool hasKey = Properties.Any(p => p.KeyType != KeyType.NotAKey);
			foreach (var pi in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (Properties.Any(p => p.Name == pi.Name) || !pi.CanRead || !pi.CanWrite
					|| pi.GetIndexParameters().Length > 0 || !ReflectionHelper.IsSimpleType(pi.PropertyType))
					continue;
				var map = new PropertyMap(pi);
				if (!hasKey && string.Equals(pi.Name, "Id", StringComparison.OrdinalIgnoreCase))
				{
					var t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
					map.Key(t == typeof(Guid) ? KeyType.Guid : (t == typeof(int) || t == typeof(long) || t == typeof(short)) ? KeyType.Identity : KeyType.Assigned);
					hasKey = true;
				}
				Properties.Add(map);
			}
		}
	}

	/// <summary>Table named after the class, every simple property mapped.</summary>
	public class AutoClassMapper<T> : ClassMapper<T> where T : class
	{
		public AutoClassMapper()
		{
			Table(typeof(T).Name);
			AutoMap();
		}
	}

	/// <summary>Like AutoClassMapper, with the table name in the plural: y becomes ies, s becomes ses, else s is added.</summary>
	public class PluralizedAutoClassMapper<T> : AutoClassMapper<T> where T : class
	{
		public override void Table(string tableName)
		{
			if (tableName.EndsWith("y", StringComparison.OrdinalIgnoreCase))
				tableName = tableName.Substring(0, tableName.Length - 1) + "ies";
			else if (tableName.EndsWith("s", StringComparison.OrdinalIgnoreCase))
				tableName += "es";
			else
				tableName += "s";
			base.Table(tableName);
		}
	}

	internal static class ReflectionHelper
	{
		public static PropertyInfo GetProperty(LambdaExpression expression)
		{
			Expression body = expression.Body;
			var unary = body as UnaryExpression;
			if (unary != null)
				body = unary.Operand;
			var member = body as MemberExpression;
			var pi = member == null ? null : member.Member as PropertyInfo;
			if (pi == null)
				throw new ArgumentException("Expression does not name a property: " + expression);
			return pi;
		}

		public static bool IsSimpleType(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
				|| type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(TimeSpan) || type == typeof(byte[]);
		}
	}
}
