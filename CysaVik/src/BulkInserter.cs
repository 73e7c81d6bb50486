/*
 * Copies a list of objects into a SQL Server table in one bulk operation, through an in-memory
 * DataTable whose columns come from the element type's properties. Any failure shows up only as a
 * false result, so the caller keeps its data and decides whether to retry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.ComponentModel;

namespace CysaVik
{
    internal static class BulkInserter
    {
        public static Int32 lastDBMsgCount;

        public static Boolean BulkInsert<T>(SqlConnection connection, String tableName, IList<T> list)
        {
            try
            {
                using (var bulkCopy = new SqlBulkCopy(connection))
                {
                    // The batch size equals the list length, so the whole list goes to the server
                    // as one batch.
                    bulkCopy.BatchSize = list.Count;
                    bulkCopy.DestinationTableName = tableName;

                    var table = new DataTable();

                    // Only properties whose type is in the System namespace are copied, and a
                    // property named ID is left out. Each kept property maps to a destination
                    // column of the same name.
                    var props = TypeDescriptor.GetProperties(typeof(T)).Cast<PropertyDescriptor>().Where(propertyInfo =>
                        (propertyInfo.PropertyType.Namespace.Equals("System") && (propertyInfo.Name != "ID"))
                    ).ToArray();

                    foreach (var propertyInfo in props)
                    {
                        bulkCopy.ColumnMappings.Add(propertyInfo.Name, propertyInfo.Name);
                        // DataTable columns cannot be Nullable<T>, so a nullable property gets a
                        // column of its underlying type.
                        table.Columns.Add(propertyInfo.Name, Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType);
                    }

                    var values = new object[props.Length];

                    foreach (var item in list)
                    {
                        for (var i = 0; i < values.Length; i++)
                        {
                            values[i] = props[i].GetValue(item);
                        }

                        table.Rows.Add(values);
                    }
                    bulkCopy.WriteToServer(table);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
