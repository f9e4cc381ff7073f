/*
 * Wraps one open SQLite connection and turns query results into .NET values: a scalar, a single
 * row, or an array of rows. When T's TypeCode is Object, each row becomes an instance built
 * without running a constructor, and each column is matched by name to a field from the mapper's
 * type mapper and written through ReadField. Any other T takes column 0 of each row and casts or
 * converts it. The connection is opened in the constructor and held until Dispose. Conversion
 * failures in the column-0 paths yield default(T), while errors from running the SQL itself
 * propagate to the caller.
 */
using Mono.Data.Sqlite;
using Utils.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;

namespace SQLite
{
    public sealed class SQLiteDatabase : IDisposable
    {
        /// <summary>
        /// Owned by this instance: opened in the constructor, then closed, disposed and cleared by
        /// Dispose.
        /// </summary>
        private SqliteConnection connection = null;

        public SQLiteDatabase(string databasePath, bool persist)
        {
            if (!databasePath.StartsWith("file://"))
            {
                databasePath = string.Format("file://{0}", databasePath);
            }
            var connectionStringBuilder = new SqliteConnectionStringBuilder();
            connectionStringBuilder.Uri = databasePath;
            // True selects the Persist journal mode and false turns journaling off.
            connectionStringBuilder.JournalMode = persist ? SQLiteJournalModeEnum.Persist : SQLiteJournalModeEnum.Off;
            this.connection = new SqliteConnection(connectionStringBuilder.ConnectionString);
            // The connection is opened right away, so each instance holds an open connection from
            // construction until Dispose.
            this.connection.Open();
        }

        public void Dispose()
        {
            // Clearing the field after closing lets Dispose be called more than once, because a
            // later call finds null and does nothing.
            if (this.connection != null)
            {
                this.connection.Close();
                this.connection.Dispose();
                this.connection = null;
            }
        }

        /// <summary>
        /// Returns whatever count the provider's ExecuteNonQuery reports, and the command is
        /// disposed before the method returns.
        /// </summary>
        public int ExecuteNonQuery(string sqlQuery)
        {
            using (SqliteCommand command = new SqliteCommand(sqlQuery, this.connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads column 0 of the first row and returns default(T) when there is no row, the value
        /// is null, or the types don't fit. For example, SQLite integers come back as long, so
        /// QueryScalar&lt;int&gt; goes through Convert.ChangeType: 42 becomes 42, while 3000000000
        /// overflows, is caught and gives 0. Text or DBNull is not primitive, so "12" or a NULL
        /// column gives 0 rather than a conversion.
        /// </summary>
        public T QueryScalar<T>(string sqlQuery) where T : struct, IConvertible
        {
            T result = default(T);
            Type retType = typeof(T);

            using (SqliteCommand command = new SqliteCommand(sqlQuery, this.connection))
            using (SqliteDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult))
            {
                // HasRows is checked before Read, so an empty result leaves result at its default.
                if (reader.HasRows && reader.Read())
                {
                    object outVal = reader.GetValue(0);
                    if (outVal != null)
                    {
                        Type outType = outVal.GetType();
                        // An exact type match, or one T is assignable from, is cast directly
                        // without conversion.
                        if (retType.IsAssignableFrom(outType))
                        {
                            result = (T)outVal;
                        }
                        else if (retType.IsPrimitive && outType.IsPrimitive)
                        {
                            try
                            {
                                result = (T)Convert.ChangeType(outVal, retType);
                            }
                            catch
                            {
                                result = default(T);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same default mapper that the three-argument overload falls back to when given
        /// null.
        /// </summary>
        public bool QuerySingle<T>(string sqlQuery, out T result)
        {
            return QuerySingle<T>(sqlQuery, ObjectMappers.AllFieldMapper, out result);
        }

        /// <summary>
        /// Returns true whenever a row was read, even if its values ended up as defaults, and false
        /// only when the query produced no row; on false, result is default(T).
        /// </summary>
        public bool QuerySingle<T>(string sqlQuery, IObjectMapper mapper, out T result)
        {
            bool success = false;
            Type retType = typeof(T);
            // Classes and structs other than the built-in primitives, string, decimal and DateTime
            // report TypeCode.Object and are filled field by field.
            if (Type.GetTypeCode(retType) == TypeCode.Object)
            {
                if (mapper == null)
                {
                    mapper = ObjectMappers.AllFieldMapper;
                }
                IObjectType typeMapper = mapper.GetTypeMapper(retType);
                using (SqliteCommand command = new SqliteCommand(sqlQuery, this.connection))
                using (SqliteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.HasRows)
                    {
                        if (reader.Read())
                        {
                            int fieldCount = reader.FieldCount;
                            // No constructor or field initializer runs, so any field not matched
                            // by a column keeps its zero or null value.
                            object tmpObj = FormatterServices.GetUninitializedObject(retType);
                            for (int i = 0; i < fieldCount; i++)
                            {
                                string name = reader.GetName(i);
                                // Columns are matched by the name the reader reports, which is the
                                // alias in the SELECT. Columns with no matching field, or whose
                                // field disallows deserialization, are skipped. ReadField's return
                                // value is ignored, so a field that fails to set does not turn
                                // success to false.
                                var field = typeMapper.GetField(name);
                                if (field != null && field.AllowDeserialize)
                                {
                                    ReadField(reader, i, tmpObj, field);
                                }
                            }
                            result = (T)tmpObj;
                            success = true;
                        }
                        else
                        {
                            result = default(T);
                        }
                    }
                    else
                    {
                        result = default(T);
                    }
                }
            }
            else
            {
                using (SqliteCommand command = new SqliteCommand(sqlQuery, this.connection))
                using (SqliteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.HasRows)
                    {
                        if (reader.Read())
                        {
                            // A row with no columns still counts as success and yields an
                            // uninitialized instance of T.
                            if (reader.FieldCount > 0)
                            {
                                object obj = reader.GetValue(0);
                                // Unlike QueryScalar, DBNull is tested here, so a NULL column
                                // gives default(T) with success still true.
                                if (obj != null && obj != DBNull.Value)
                                {
                                    try
                                    {
                                        if (retType.IsAssignableFrom(obj.GetType()))
                                        {
                                            result = (T)obj;
                                        }
                                        else
                                        {
                                            // No primitive-only restriction applies here, so text
                                            // converts too: "42" read for int gives 42, while
                                            // "abc" throws FormatException, which is caught and
                                            // gives 0.
                                            result = (T)Convert.ChangeType(obj, retType);
                                        }
                                    }
                                    catch
                                    {
                                        result = default(T);
                                    }
                                }
                                else
                                {
                                    result = default(T);
                                }

                            }
                            else
                            {
                                result = (T)FormatterServices.GetUninitializedObject(retType);
                            }
                            // Success is set even when the value fell back to default(T), so
                            // callers can't tell a NULL or an unconvertible value from a real
                            // default.
                            success = true;
                        }
                        else
                        {
                            result = default(T);
                        }
                    }
                    else
                    {
                        result = default(T);
                    }
                }
            }
            return success;
        }

        public T[] QueryMultiple<T>(string sqlQuery)
        {
            return QueryMultiple<T>(sqlQuery, ObjectMappers.AllFieldMapper);
        }

        /// <summary>
        /// Rows are appended in reader order, and a query with no rows gives an empty array rather
        /// than null.
        /// </summary>
        public T[] QueryMultiple<T>(string sqlQuery, IObjectMapper mapper)
        {
            List<T> output = new List<T>();
            Type retType = typeof(T);
            if (Type.GetTypeCode(retType) == TypeCode.Object)
            {
                if (mapper == null)
                {
                    mapper = ObjectMappers.AllFieldMapper;
                }
                IObjectType typeMapper = mapper.GetTypeMapper(retType);

                // The reader is opened with SequentialAccess, and each row's columns are visited
                // in ascending index order.
                using (SqliteCommand command = new SqliteCommand(sqlQuery, this.connection))
                using (SqliteDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // Field count, names and mapper lookups are repeated for every row,
                            // each into a fresh uninitialized instance.
                            int fieldCount = reader.FieldCount;
                            object tmpObj = FormatterServices.GetUninitializedObject(retType);
                            for (int i = 0; i < fieldCount; i++)
                            {
                                string name = reader.GetName(i);
                                var field = typeMapper.GetField(name);
                                if (field != null && field.AllowDeserialize)
                                {
                                    ReadField(reader, i, tmpObj, field);
                                }
                            }
                            output.Add((T)tmpObj);
                        }
                    }
                }
            }
            else
            {
                using (SqliteCommand command = new SqliteCommand(sqlQuery, this.connection))
                using (SqliteDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // With no columns in the result nothing is appended, so the array is
                            // empty even if rows were returned.
                            if (reader.FieldCount > 0)
                            {
                                T retObj;
                                object obj = reader.GetValue(0);
                                if (obj != null && obj != DBNull.Value)
                                {
                                    try
                                    {
                                        if (retType.IsAssignableFrom(obj.GetType()))
                                        {
                                            retObj = (T)obj;
                                        }
                                        else
                                        {
                                            retObj = (T)Convert.ChangeType(obj, retType);
                                        }
                                    }
                                    catch
                                    {
                                        retObj = default(T);
                                    }
                                }
                                else
                                {
                                    retObj = default(T);
                                }
                                // NULL or unconvertible values are still appended as default(T),
                                // so the array length matches the row count.
                                output.Add(retObj);
                            }
                        }
                    }
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Chooses a typed getter from the TypeCode of the mapped field's type, writes the value
        /// through field.SetValue, and returns SetValue's result. A NULL column is written as null
        /// and the typed getters are skipped.
        /// </summary>
        private static bool ReadField(SqliteDataReader reader, int fieldIndex, object obj, IObjectField field)
        {
            bool success;
            TypeCode fieldType = Type.GetTypeCode(field.FieldType);
            try
            {
                if (reader.IsDBNull(fieldIndex))
                {
                    return field.SetValue(obj, null);
                }

                switch (fieldType)
                {
                    case TypeCode.Boolean:
                        success = field.SetValue(obj, reader.GetBoolean(fieldIndex));
                        break;
                    case TypeCode.Byte:
                        success = field.SetValue(obj, reader.GetByte(fieldIndex));
                        break;
                    case TypeCode.SByte:
                        // SByte, UInt16 and UInt32 are read through the next wider signed getter
                        // and then cast down; for example, a stored 40000 for a ushort field is
                        // read as Int32 40000 and cast to ushort.
                        success = field.SetValue(obj, (sbyte)reader.GetInt16(fieldIndex));
                        break;
                    case TypeCode.Int16:
                        success = field.SetValue(obj, reader.GetInt16(fieldIndex));
                        break;
                    case TypeCode.UInt16:
                        success = field.SetValue(obj, (ushort)reader.GetInt32(fieldIndex));
                        break;
                    case TypeCode.Int32:
                        success = field.SetValue(obj, reader.GetInt32(fieldIndex));
                        break;
                    case TypeCode.UInt32:
                        success = field.SetValue(obj, (uint)reader.GetInt64(fieldIndex));
                        break;
                    case TypeCode.Int64:
                        success = field.SetValue(obj, reader.GetInt64(fieldIndex));
                        break;
                    case TypeCode.Single:
                        success = field.SetValue(obj, reader.GetFloat(fieldIndex));
                        break;
                    case TypeCode.Double:
                        success = field.SetValue(obj, reader.GetDouble(fieldIndex));
                        break;
                    case TypeCode.Char:
                        success = field.SetValue(obj, reader.GetChar(fieldIndex));
                        break;
                    case TypeCode.String:
                        success = field.SetValue(obj, reader.GetString(fieldIndex));
                        break;
                    case TypeCode.DateTime:
                        success = field.SetValue(obj, reader.GetDateTime(fieldIndex));
                        break;
                    // Type codes not listed above, such as Decimal, UInt64 and Object, receive the
                    // raw provider value, and the mapper must accept or convert it.
                    default:
                        success = field.SetValue(obj, reader.GetValue(fieldIndex));
                        break;
                }

                return success;
            }
            catch (Exception e) when (e is InvalidCastException || e is OverflowException || e is FormatException)
            {
                // A typed getter refused another storage class, a value out of range or text that
                // is no date: the raw value goes to the mapper, which converts it or returns false.
                return field.SetValue(obj, reader.GetValue(fieldIndex));
            }
        }
    }
}
