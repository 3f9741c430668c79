// A stand-in for the DapperExtensions package (CRUD extension methods on IDbConnection), written for this
// project: only the members the project calls. It builds SQL Server statements with @parameters from the
// class map of the entity type and runs them through Dapper on the caller's connection and transaction.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;
using DapperExtensions.Mapper;
using DapperExtensions.Predicate;
using DapperExtensions.Sql;

namespace DapperExtensions
{
	public static class DapperExtensions
	{
		private static readonly ConcurrentDictionary<Type, IClassMapper> s_maps = new ConcurrentDictionary<Type, IClassMapper>();
		private static Type s_defaultMapper = typeof(AutoClassMapper<>);

		/// <summary>The generic mapper type used for a class that has no ClassMapper of its own.</summary>
		public static Type DefaultMapper
		{
			get { return s_defaultMapper; }
			set { s_defaultMapper = value; s_maps.Clear(); }
		}

		/// <summary>
		/// The first non-abstract ClassMapper&lt;T&gt; subclass in T's assembly, else in any loaded assembly,
		/// else DefaultMapper closed over T.
		/// </summary>
		public static IClassMapper GetMap<T>() where T : class
		{
			return s_maps.GetOrAdd(typeof(T), type =>
			{
				var mapperBase = typeof(ClassMapper<>).MakeGenericType(type);
				var mapper = FindMapper(type.Assembly, mapperBase)
					?? AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a != type.Assembly)
						.Select(a => FindMapper(a, mapperBase)).FirstOrDefault(m => m != null)
					?? DefaultMapper.MakeGenericType(type);
				return (IClassMapper)Activator.CreateInstance(mapper);
			});
		}

		private static Type FindMapper(Assembly assembly, Type mapperBase)
		{
			Type[] types;
			try { types = assembly.GetTypes(); }
			catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
			// A type whose base or interfaces fail to load (an assembly missing under Mono) is no mapper.
			return types.FirstOrDefault(t => { try { return !t.IsAbstract && !t.ContainsGenericParameters && mapperBase.IsAssignableFrom(t); } catch (TypeLoadException) { return false; } });
		}

		public static T Get<T>(this IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
		{
			var map = GetMap<T>();
			var parameters = new DynamicParameters();
			string sql = SqlGenerator.Select(map) + " WHERE " + SqlGenerator.KeyCondition(map, id, parameters);
			return connection.Query<T>(sql, parameters, transaction, true, commandTimeout).SingleOrDefault();
		}

		public static IEnumerable<T> GetList<T>(this IDbConnection connection, object predicate = null, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
		{
			var map = GetMap<T>();
			var parameters = new DynamicParameters();
			string sql = SqlGenerator.Select(map) + SqlGenerator.Where(map, predicate, parameters);
			return connection.Query<T>(sql, parameters, transaction, true, commandTimeout);
		}

		public static int Count<T>(this IDbConnection connection, object predicate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
		{
			var map = GetMap<T>();
			var parameters = new DynamicParameters();
			string sql = "SELECT COUNT(*) AS [Total] FROM " + SqlGenerator.Quote(map.TableName) + SqlGenerator.Where(map, predicate, parameters);
			return connection.ExecuteScalar<int>(sql, parameters, transaction, commandTimeout);
		}

		/// <summary>
		/// Inserts the entity. An empty Guid key gets a new Guid first; an Identity key is left to the
		/// database and read back into the entity. Returns the key value (a dictionary for several keys).
		/// </summary>
		public static dynamic Insert<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
		{
			var map = GetMap<T>();
			var columns = map.Properties.Where(p => !p.Ignored).ToList();
			foreach (var key in columns.Where(p => p.KeyType == KeyType.Guid))
			{
				var value = key.PropertyInfo.GetValue(entity, null);
				if (value == null || (Guid)value == Guid.Empty)
					key.PropertyInfo.SetValue(entity, Guid.NewGuid(), null);
			}
			var identity = columns.FirstOrDefault(p => p.KeyType == KeyType.Identity);
			var inserted = columns.Where(p => p.KeyType != KeyType.Identity).ToList();
			var parameters = SqlGenerator.Parameters(inserted, entity);
			string sql = "INSERT INTO " + SqlGenerator.Quote(map.TableName)
				+ " (" + string.Join(", ", inserted.Select(p => SqlGenerator.Quote(p.ColumnName))) + ") VALUES ("
				+ string.Join(", ", inserted.Select(p => "@" + p.Name)) + ")";
			if (identity != null)
			{
				sql += "; SELECT CAST(SCOPE_IDENTITY() AS BIGINT) AS [Id]";
				long id = connection.Query<long>(sql, parameters, transaction, true, commandTimeout).Single();
				var type = Nullable.GetUnderlyingType(identity.PropertyInfo.PropertyType) ?? identity.PropertyInfo.PropertyType;
				identity.PropertyInfo.SetValue(entity, Convert.ChangeType(id, type), null);
			}
			else
				connection.Execute(sql, parameters, transaction, commandTimeout);

			var keys = columns.Where(p => p.KeyType != KeyType.NotAKey).ToList();
			if (keys.Count == 1)
				return keys[0].PropertyInfo.GetValue(entity, null);
			return keys.ToDictionary(p => p.Name, p => p.PropertyInfo.GetValue(entity, null));
		}

		/// <summary>
		/// Updates the row with the entity's key. Identity keys are never set; with ignoreAllKeyProperties
		/// no key column is set.
		/// </summary>
		public static bool Update<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null, int? commandTimeout = null, bool ignoreAllKeyProperties = false) where T : class
		{
			var map = GetMap<T>();
			var set = map.Properties.Where(p => !p.Ignored && p.KeyType != KeyType.Identity && !(ignoreAllKeyProperties && p.KeyType != KeyType.NotAKey)).ToList();
			var parameters = SqlGenerator.Parameters(set, entity);
			string sql = "UPDATE " + SqlGenerator.Quote(map.TableName) + " SET "
				+ string.Join(", ", set.Select(p => SqlGenerator.Quote(p.ColumnName) + " = @" + p.Name))
				+ " WHERE " + SqlGenerator.KeyCondition(map, entity, parameters);
			return connection.Execute(sql, parameters, transaction, commandTimeout) > 0;
		}

		public static bool Delete<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
		{
			return Delete<T>(connection, (object)entity, transaction, commandTimeout);
		}

		/// <summary>Deletes by a predicate, by an object carrying the key properties, or by a single key value.</summary>
		public static bool Delete<T>(this IDbConnection connection, object predicate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
		{
			var map = GetMap<T>();
			var parameters = new DynamicParameters();
			string where = predicate is IPredicate
				? ((IPredicate)predicate).GetSql(map, parameters)
				: SqlGenerator.KeyCondition(map, predicate, parameters);
			string sql = "DELETE FROM " + SqlGenerator.Quote(map.TableName) + " WHERE " + where;
			return connection.Execute(sql, parameters, transaction, commandTimeout) > 0;
		}
	}
}

namespace DapperExtensions.Sql
{
	internal static class SqlGenerator
	{
		public static string Quote(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}

		public static string Select(IClassMapper map)
		{
			var columns = map.Properties.Where(p => !p.Ignored)
				.Select(p => p.ColumnName == p.Name ? Quote(p.ColumnName) : Quote(p.ColumnName) + " AS " + Quote(p.Name));
			return "SELECT " + string.Join(", ", columns) + " FROM " + Quote(map.TableName);
		}

		public static string Where(IClassMapper map, object predicate, DynamicParameters parameters)
		{
			if (predicate == null)
				return "";
			var p = predicate as IPredicate;
			if (p == null)
				throw new ArgumentException("Predicate must be an IPredicate", "predicate");
			return " WHERE " + p.GetSql(map, parameters);
		}

		public static DynamicParameters Parameters(IEnumerable<IPropertyMap> properties, object entity)
		{
			var parameters = new DynamicParameters();
			foreach (var p in properties)
				parameters.Add("@" + p.Name, p.PropertyInfo.GetValue(entity, null));
			return parameters;
		}

		/// <summary>
		/// The key condition: a single key compared with a plain value, or each key compared with the
		/// same-named property of an object.
		/// </summary>
		public static string KeyCondition(IClassMapper map, object id, DynamicParameters parameters)
		{
			var keys = map.Properties.Where(p => p.KeyType != KeyType.NotAKey && !p.Ignored).ToList();
			if (keys.Count == 0)
				throw new ArgumentException("At least one key column must be defined for " + map.TableName);
			if (id == null)
				throw new ArgumentNullException("id");
			bool plain = ReflectionHelper.IsSimpleType(id.GetType());
			if (plain && keys.Count > 1)
				throw new ArgumentException(map.TableName + " has several key columns; pass an object with the key properties");
			var parts = new List<string>();
			foreach (var key in keys)
			{
				object value;
				if (plain)
					value = id;
				else
				{
					var pi = id.GetType().GetProperty(key.Name);
					if (pi == null)
						throw new ArgumentException("Key property " + key.Name + " is missing on " + id.GetType().Name);
					value = pi.GetValue(id, null);
				}
				string name = "@k" + parts.Count;
				parameters.Add(name, value);
				parts.Add(Quote(key.ColumnName) + " = " + name);
			}
			return "(" + string.Join(" AND ", parts) + ")";
		}
	}
}
