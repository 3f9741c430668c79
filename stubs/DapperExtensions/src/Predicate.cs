// A stand-in for the DapperExtensions package (predicates), written for this project: only the field
// predicate with Operator.Eq that the project calls.
using System;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using DapperExtensions.Mapper;
using DapperExtensions.Predicate;

namespace DapperExtensions
{
	public enum Operator
	{
		Eq
	}

	public static class Predicates
	{
		public static FieldPredicate<T> Field<T>(Expression<Func<T, object>> expression, Operator op, object value) where T : class
		{
			return new FieldPredicate<T> { PropertyName = ReflectionHelper.GetProperty(expression).Name, Operator = op, Value = value };
		}
	}
}

namespace DapperExtensions.Predicate
{
	public interface IPredicate
	{
		/// <summary>The WHERE condition for the mapped table; values are added to parameters.</summary>
		string GetSql(IClassMapper map, DynamicParameters parameters);
	}

	public class FieldPredicate<T> : IPredicate where T : class
	{
		public string PropertyName { get; set; }
		public Operator Operator { get; set; }
		public object Value { get; set; }

		public string GetSql(IClassMapper map, DynamicParameters parameters)
		{
			var property = map.Properties.FirstOrDefault(p => p.Name == PropertyName && !p.Ignored);
			if (property == null)
				throw new InvalidOperationException("Property " + PropertyName + " is not mapped for " + map.TableName);
			string column = Sql.SqlGenerator.Quote(property.ColumnName);
			if (Value == null)
				return "(" + column + " IS NULL)";
			string name = "@w" + parameters.ParameterNames.Count();
			parameters.Add(name, Value);
			return "(" + column + " = " + name + ")";
		}
	}
}
