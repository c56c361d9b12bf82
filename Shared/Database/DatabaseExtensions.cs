/*
 * Runs SQL through IDbConnection commands, binds values as named parameters, and turns reader rows
 * into arrays, scalars or objects. CreateCommand builds every command: it adds '@' to names that
 * lack it and sends null as DBNull. ConvertTo fits each value to its target type, unwrapping
 * Nullable and mapping numbers to enums. EnumerateValues and Query are lazy iterators: the command
 * runs only when enumeration begins, and the reader stays open until enumeration ends.
 * ValueExtensions converts single values that callers have already read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Oblatix.CyveTor.Shared.Database
{
    /// <summary>Runs SQL on an open connection, with values passed as parameters.</summary>
    public static class DatabaseExtensions
    {
        /// <summary>Each row as its values; DBNull becomes null.</summary>
        public static IEnumerable<object[]> EnumerateValues(this IDbConnection connection, string sql, params KeyValuePair<string, object>[] parameters)
        {
            using var command = CreateCommand(connection, sql, parameters);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A fresh array for each row, because a caller may keep earlier rows while it
                // reads later ones.
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                yield return values.Select(v => v is DBNull ? null! : v).ToArray();
            }
        }

        /// <summary>The first column of the first row, or default when there is none or it is null.</summary>
        public static T ExecuteScalar<T>(this IDbConnection connection, string sql, params KeyValuePair<string, object>[] parameters) =>
            connection.EnumerateValues(sql, parameters).Select(values => ConvertTo<T>(values[0])).FirstOrDefault()!;

        /// <summary>
        /// Rows as <typeparamref name="T"/>: object[] takes the row, a scalar its first column, and a
        /// class is filled by column name. Each property of <paramref name="args"/> is a parameter;
        /// an array one expands <c>IN @name</c> to a parenthesised list.
        /// </summary>
        public static IEnumerable<T> Query<T>(this IDbConnection connection, string sql, object? args = null)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            // Parameter names come from the public properties of args; for example, new { id = 5 }
            // binds @id to 5. A null args binds no parameters.
            foreach (var property in args?.GetType().GetProperties() ?? Array.Empty<PropertyInfo>())
            {
                var value = property.GetValue(args);
                // A string is also IEnumerable (of chars), so it is excluded here and bound as a
                // single value.
                if (value is IEnumerable list && value is not string)
                {
                    // For Ids = [3, 7], the items become @Ids0 and @Ids1, and the text @Ids in the
                    // SQL becomes (@Ids0, @Ids1), which gives IN one parameter per element. An
                    // empty list becomes ().
                    var items = list.Cast<object>().Select((item, i) => new KeyValuePair<string, object>($"@{property.Name}{i}", item)).ToArray();
                    // Replace works on plain text, so it also changes any longer name in the SQL
                    // that begins with the same @name.
                    sql = sql.Replace($"@{property.Name}", $"({string.Join(", ", items.Select(i => i.Key))})");
                    parameters.AddRange(items);
                }
                else
                {
                    // The name has no '@' yet; CreateCommand adds it, and a null value is sent as
                    // DBNull.
                    parameters.Add(new KeyValuePair<string, object>(property.Name, value!));
                }
            }

            using var command = CreateCommand(connection, sql, parameters);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                values = values.Select(v => v is DBNull ? null! : v).ToArray();
                if (typeof(T) == typeof(object[]))
                {
                    yield return (T)(object)values;
                }
                else if (typeof(T) == typeof(string) || typeof(T).IsValueType)
                {
                    yield return ConvertTo<T>(values[0]);
                }
                else
                {
                    // nonPublic: true also accepts a private parameterless constructor; a class
                    // with none makes this call throw.
                    var item = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
                    for (var i = 0; i < values.Length; i++)
                    {
                        // Columns match properties by name, ignoring case. A column with no
                        // matching property, or whose property has no setter, is skipped, and any
                        // property with no matching column keeps its default.
                        var property = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (property?.SetMethod != null)
                        {
                            property.SetValue(item, ConvertTo(values[i], property.PropertyType));
                        }
                    }

                    yield return item;
                }
            }
        }

        private static IDbCommand CreateCommand(IDbConnection connection, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
            {
                var dbParameter = command.CreateParameter();
                // Makes "id" and "@id" bind to the same name, @id.
                dbParameter.ParameterName = parameter.Key.StartsWith("@") ? parameter.Key : "@" + parameter.Key;
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }

            return command;
        }

        private static T ConvertTo<T>(object? value) => (T)ConvertTo(value, typeof(T))!;

        private static object? ConvertTo(object? value, Type type)
        {
            // For int?, the target is int, so a long 5 from the reader becomes 5 and a null stays
            // null.
            var target = Nullable.GetUnderlyingType(type) ?? type;
            // A value that already has the target type is returned unchanged, with no conversion.
            if (value == null || target.IsInstanceOfType(value))
            {
                return value;
            }

            // Enum.ToObject maps a number to the enum member with that value, for example 1 to the
            // member valued 1. Other types go through Convert.ChangeType, which throws when no
            // conversion exists.
            return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target);
        }
    }

    /// <summary>Converts one value read from the database.</summary>
    public static class ValueExtensions
    {
        /// <summary>
        /// Convert.ToInt32 turns null into 0; use AsNullableInt32 when null has to survive.
        /// </summary>
        public static int AsInt32(this object? value) => Convert.ToInt32(value);

        public static int? AsNullableInt32(this object? value) => value == null || value is DBNull ? null : Convert.ToInt32(value);

        public static string? AsString(this object? value, string? defaultValue = null) =>
            value == null || value is DBNull ? defaultValue : Convert.ToString(value);

        /// <summary>
        /// Convert.ToBoolean turns null into false.
        /// </summary>
        public static bool AsBoolean(this object? value) => Convert.ToBoolean(value);

        /// <summary>
        /// Any value that is not a byte[], including null, gives null.
        /// </summary>
        public static byte[]? AsByteArray(this object? value) => value as byte[];
    }
}
