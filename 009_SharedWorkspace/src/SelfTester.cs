using Dapper;
using LicenseBase;
using LicenseBase.Db;
using OnlineBase.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace SharedWorkspace
{
    public class SelfTester
    {
        public String PerformTest()
        {
            
            List<Assembly> referenceAssemblies = new List<Assembly>();
            referenceAssemblies.Add(System.Reflection.Assembly.Load("LicenseBase"));
            referenceAssemblies.Add(System.Reflection.Assembly.Load("StorageBase"));
            referenceAssemblies.Add(System.Reflection.Assembly.Load("WorkServer"));

            foreach (Assembly assem in referenceAssemblies)
            {
                //1. get all SelfTestDBModel subclasses
                IEnumerable<Type> classesInheritedFromSelfTestDBModel = LoadableTypes(assem).Where(type => typeof(SelfTestDBModel).IsAssignableFrom(type));
                // Copy so the filtering can remove entries while the original sequence is still
                // enumerated.
                List<Type> result = classesInheritedFromSelfTestDBModel.ToList();

                //remove any subclasses from this list
                foreach (var cla in classesInheritedFromSelfTestDBModel)
                {
                    foreach (var cla2 in classesInheritedFromSelfTestDBModel)
                    {
                        // A type that derives from another listed type is dropped, so only the base
                        // models, which have the mappers, are checked.
                        if (cla2 != cla && cla2.IsAssignableFrom(cla))
                        {
                            result.Remove(cla);
                            break;
                        }
                    }
                }

                foreach (Type cla in result)
                {
                    //2a. Find the related mapper for each of these classes
                    bool foundMapper = false;
                    foreach (Type mapClass in LoadableTypes(assem))
                    {
                        // Only a direct or indirect subclass of ClassMapper closed over this exact
                        // model counts; a mapper for a base model does not match.
                        Type compareAtMapper = typeof(DapperExtensions.Mapper.ClassMapper<>).MakeGenericType(cla);
                        if (mapClass.IsSubclassOf(compareAtMapper))
                        {
                            foundMapper = true;
                            object obj = (Activator.CreateInstance(mapClass));
                            //2b. From each mapper, extract tablename and query Sqlserver for all column for that table
                            string tableName = (string)mapClass.BaseType.GetProperty("TableName").GetValue(obj);
                            // Column names are lowercased and properties are lowercased too, so
                            // the comparison ignores case.
                            List<String> databaseColomns = LicenseContext.Current.GetTableColumns(tableName).ToList();
                            for (int i = 0; i < databaseColomns.Count; i++)
                            {
                                databaseColomns[i] = databaseColomns[i].ToLower();
                            }

                            //3. For each class, make sure that all properties defined are found in the database
                            foreach (PropertyInfo prop in cla.GetProperties())
                            {
                                if (!databaseColomns.Contains(prop.Name.ToLower()))
                                {
                                    //report fail
                                    String failedModel = cla.Name;
                                    String failedProperty = prop.Name.ToLower();
                                    return "FAIL. Model: " + failedModel + " Property: " + failedProperty;
                                }
                            }
                        }
                    }

                    // A model with no mapper in the same assembly fails even when it has no
                    // properties to check.
                    if (!foundMapper)
                    {
                        return "FAIL. Model: " + cla.Name;
                    }
                }
            }
            // Reached only when every base model in all three assemblies has a mapper and all its
            // columns.
            return "OK";
        }

        // Types whose fields name an assembly Mono lacks (System.DirectoryServices.AccountManagement) cannot load; the rest are checked.
        static List<Type> LoadableTypes(Assembly assem)
        {
            Type[] types;
            try { types = assem.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
            return types.Where(type => { try { typeof(SelfTestDBModel).IsAssignableFrom(type); return type != null; } catch (Exception) { return false; } }).ToList();
        }
    }
}
