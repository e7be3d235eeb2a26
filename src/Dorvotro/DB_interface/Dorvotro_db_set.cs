/*
 * Maps rows of one database table to objects of a class and back, using reflection over the
 * class's public properties and SQL text sent over pooled ODBC connections. Reads build a
 * property-to-column map from the first reader's field names, then convert each column into its
 * property's type. Writes go through db_operation. It renders the properties as a MySQL-style
 * "verb table SET col = value" statement, stamps audit columns and defaults back into the object,
 * and can fetch the generated ID. The column map, key count and table name are shared by all
 * calls, so a read made before a write limits that write to the columns read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Data.Common;

namespace Dorvotro.DB_interface
{
    /// <summary>
    /// One instance serves one table class; the new() constraint lets parse_db_data create an empty
    /// object for each row before filling its properties.
    /// </summary>
    public class Dorvotro_db_set<TABLE_CLASS> where TABLE_CLASS : class, new()
    {
        /// <summary>
        /// Per-property metadata (field name, key order, password, enum, default and date flags) in
        /// the order GetProperties returned, so index i here matches index i in
        /// m_db_property_to_column_map.
        /// </summary>
        private Property_info[] m_property_info;
        /// <summary>
        /// For each property index, the reader column ordinal holding its value, or -1 when the
        /// result set has no such column; it stays null until the first read, and while it is null
        /// db_operation writes every property.
        /// </summary>
        private int[]           m_db_property_to_column_map;

        /// <summary>
        /// Number of properties marked as primary key; a count of 1 selects the single integer ID
        /// path in db_operation, and any other count selects the composite key path.
        /// </summary>
        private int             m_num_primary_key_columns;
        /// <summary>
        /// Filled by Column_manager in the constructor and concatenated into every SQL statement
        /// this set builds.
        /// </summary>
        private string          m_table_name;
        private Dorvotro_db_context m_db_context;

        /// <summary>
        /// Static factory equivalent to calling the constructor directly.
        /// </summary>
        public static Dorvotro_db_set<TABLE_CLASS> Create(Dorvotro_db_context p_db_context)
        {
            return new Dorvotro_db_set<TABLE_CLASS>(p_db_context);
        }

        private List<Column_description>  m_column_list = new List<Column_description>();
        private List<Db_key_description>  m_key_list    = new List<Db_key_description>();

        /// <summary>
        /// Does all reflection once per set, so later reads and writes only index the cached
        /// arrays.
        /// </summary>
        public Dorvotro_db_set(Dorvotro_db_context p_db_context)
        {
            m_db_context = p_db_context;

            // Fills both lists and outputs the table name from the class type.
            Column_manager.gen_columns_from_type(typeof(TABLE_CLASS), m_column_list, m_key_list, out m_table_name);
            // Only public instance properties take part; static or non-public ones are never read
            // or written.
            PropertyInfo[]  property_info = typeof(TABLE_CLASS).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            m_property_info      = new Property_info [property_info.Length];

            m_num_primary_key_columns = 0;

            for (int i = 0; i < property_info.Length; i++)
            {
                Property_info pi = Property_info.create_from_property(property_info[i]);

                m_property_info[i]  = pi;

                // Counted here because db_operation needs the total before it meets the last key
                // property, both to choose its key path and to bound the WHERE loop.
                if (pi.m_is_primary_key_column)
                    m_num_primary_key_columns++;
            }
        }

        // call this the first time you read data
        private void gen_property_map(OdbcDataReader p_db_data)
        {
            // Example: reader fields "id" and "name", with properties whose m_db_field_name are
            // "ID", "Name" and "Extra", give the map {0, 1, -1}. The match ignores case, and a
            // reader column with no property is simply ignored.
            int num_properties = m_property_info.Length;

            int num_db_fields = p_db_data.FieldCount;

            m_db_property_to_column_map = new int[num_properties];

            // Every entry starts at -1 so that properties the query did not return are skipped by
            // both parse_db_data and db_operation.
            for (int i = 0; i < num_properties; i++)
                m_db_property_to_column_map[i] = -1;

            for (int j = 0; j < num_db_fields; j++)
            {
                string db_field_name = p_db_data.GetName(j);

                for (int i = 0; i < num_properties; i++)
                {
                    if (db_field_name.Equals(m_property_info[i].m_db_field_name, StringComparison.OrdinalIgnoreCase))
                    {
                        m_db_property_to_column_map[i]  = j;
                        // Stops at the first property with this field name, so if two properties
                        // share a name only the earlier one is mapped.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Parse the database data into a table_class object. Assumes that m_db_property_to_column_map has been
        /// filled in, in order to map database field names to properties.
        /// </summary>
        /// <returns></returns>
        ///
        private TABLE_CLASS parse_db_data(OdbcDataReader p_db_data, Read_option p_options)
        {
            // Built lazily from whichever reader arrives first, then reused for every later row
            // and every later call on this set.
            if (m_db_property_to_column_map == null)
                this.gen_property_map(p_db_data);

            object  db_value;
            // A fresh object per row; properties with no mapped column keep whatever the
            // parameterless constructor gave them.
            TABLE_CLASS retval = new TABLE_CLASS();

            for (int i = 0; i < m_property_info.Length; i++)
            {
                // this database client may not use all of the columns
                int data_index      = m_db_property_to_column_map[i];

                if (data_index < 0)
                    continue;

                Property_info pi    = m_property_info[i];
                PropertyInfo  p     = pi.m_property;
                Type          pt    = p.PropertyType;
                // ODBC returns NULL columns as DBNull and integer columns in provider types
                // (short, long, decimal) that do not always equal the property type, hence the
                // cascade below.
                db_value            = p_db_data[data_index];

                // An exception while converting one column is swallowed, leaving that property at
                // its constructed value, and the loop continues with the next property.
                try
                {
                    // thanks to Microsoft and their lack of respect for logic we have to program for every possible type
                    if (pt == typeof(bool))
                    {
                        if (db_value is short)
                        {
                            p.SetValue(retval, (short)db_value != 0, null);
                            continue;
                        }

                        if (db_value is bool)
                        {
                            p.SetValue(retval, db_value, null);
                            continue;
                        }

                        if (db_value is string)
                        {
                            // we are forced to obey mysql
                            p.SetValue(retval, (string)db_value == "1", null);
                            continue;
                        }

                        p.SetValue(retval, false, null);
                        continue;
                    }

                    // From here on every branch may assume db_value is not DBNull.
                    if (db_value is DBNull)
                    {
                        p.SetValue(retval, null, null);
                        continue;
                    }

                    // Unsigned 32-bit columns arrive as long; the unchecked cast keeps the low 32
                    // bits, so 4294967295L becomes 4294967295u.
                    if (pt == typeof(uint) && db_value is long)
                    {
                        p.SetValue(retval, (UInt32)(long)db_value, null);
                        continue;
                    }

                    // Nullable uint gets the same conversion; SetValue boxes the uint into the
                    // nullable property.
                    if (pt == typeof(UInt32?) && db_value is long)
                    {
                        p.SetValue(retval, (UInt32)(long)db_value, null);
                        continue;
                    }

                    // Tiny integer columns arrive as short; e.g. short 200 becomes byte 200 here,
                    // and short -5 becomes sbyte -5 in the branches below.
                    if (pt == typeof(byte?) && db_value is short)
                    {
                        p.SetValue(retval, (byte)(short)db_value, null);
                        continue;
                    }

                    if (pt == typeof(SByte?) && db_value is short)
                    {
                        p.SetValue(retval, (SByte)(short)db_value, null);
                        continue;
                    }

                    if (pt == typeof(SByte) && db_value is short)
                    {
                        p.SetValue(retval, (SByte)(short)db_value, null);
                        continue;
                    }

                    // Placed after the integer cases, so any enum property reaches set_enum_value,
                    // which casts db_value to string and expects the enum or set names as text.
                    if (pi.m_enum_property != null)
                    {
                        Dorvotro_db_set<TABLE_CLASS>.set_enum_value(retval, pi, db_value);
                        continue;
                    }

                    // Unsigned 64-bit columns arrive as decimal; the explicit conversion turns
                    // 18446744073709551615m into UInt64.MaxValue.
                    if (pt == typeof(UInt64) && db_value is decimal)
                    {
                        p.SetValue(retval, (UInt64)(decimal)db_value, null);
                        continue;
                    }

                    // Password columns read back as null unless the caller passes
                    // k_read_password_hashes, which among these methods only find_list_ex lets a
                    // caller do.
                    if (pi.m_is_password_field && (p_options & Read_option.k_read_password_hashes) == 0)
                    {
                        p.SetValue(retval, null, null);
                        continue;
                    }

                    // Values already of the property type are stored as they are. Others go
                    // through Convert.ChangeType to the underlying type of a nullable, using
                    // invariant culture; e.g. a long 42 for an int? property becomes int 42.
                    p.SetValue(retval, pt.IsInstanceOfType(db_value) ? db_value : Convert.ChangeType(db_value, Nullable.GetUnderlyingType(pt) ?? pt, System.Globalization.CultureInfo.InvariantCulture), null);
                }
                catch (Exception)
                {
                }
            }

            return retval;
        }

        public TABLE_CLASS find_id(int p_id)
        {
            return this.find_id(p_id, out string error);
        }

        /// <summary>
        /// Returns null when no connection is available, when the query reports an error in
        /// p_error_msg, or when no row has this ID; only the first row is parsed.
        /// </summary>
        public TABLE_CLASS find_id(int p_id, out string p_error_msg)
        {
            bool                    success = true;
            OdbcDataReader          sql_result;
            TABLE_CLASS             retval  = default(TABLE_CLASS);

            OdbcConnection cxn = Odbc_intf.get_persistent_connection(m_db_context.m_odbc_connection_string, out p_error_msg);

            if (cxn == null)
                return null;

            // The ? placeholder is filled from the argument array passed to db_query_ex, with the
            // ID sent as its decimal string.
            string sql     = "SELECT * FROM " + m_table_name + " WHERE ID=?";

            sql_result     = Odbc_intf.db_query_ex(cxn, sql, ref p_error_msg, new string[] { p_id.ToString() });

            // The finally block disposes the reader and returns the connection even if parsing
            // throws.
            try
            {
                if (!string.IsNullOrEmpty(p_error_msg))
                {
                    success = false;
                }

                else if (sql_result.Read())
                    retval = this.parse_db_data(sql_result, Read_option.k_read_option_none);
            }

            finally
            {
                if (sql_result != null)
                    sql_result.Dispose();

                Odbc_intf.return_persistent_connection(cxn);
            }

            // A row that was not found leaves retval null, so success alone does not mean a record
            // was returned.
            if (success)
                return retval;
            else
                return null;
        }

        /// <summary>
        /// The clause text follows the table name exactly as given, so it must include the WHERE
        /// keyword itself and may also carry ORDER BY or LIMIT.
        /// </summary>
        public List<TABLE_CLASS> find_list(string p_where_clause)
        {
            return this.find_list_ex(p_where_clause, Read_option.k_read_option_none, out string error);
        }

        public List<TABLE_CLASS> find_list(string p_where_clause, out string p_error_msg)
        {
            return find_list_ex(p_where_clause, Read_option.k_read_option_none, out p_error_msg);
        }

        /// <summary>
        /// Returns null on connection or query failure and an empty list when the query succeeds
        /// with no rows, so callers can tell the two apart. p_options is passed to every parse,
        /// e.g. to read password hashes.
        /// </summary>
        public List<TABLE_CLASS> find_list_ex(string p_where_clause, Read_option p_options, out string p_error_msg)
        {
            List<TABLE_CLASS>       retval = new List<TABLE_CLASS>();
            bool                    success = true;
            OdbcDataReader          sql_result;

            OdbcConnection cxn = Odbc_intf.get_persistent_connection(m_db_context.m_odbc_connection_string, out p_error_msg);

            if (cxn == null)
                return null;

            // Example: p_where_clause "WHERE Age > 3" on table t sends "SELECT * FROM t WHERE Age
            // > 3"; an empty clause selects the whole table.
            sql_result       = Odbc_intf.db_query_ex(cxn, "SELECT * FROM " + m_table_name + " " + p_where_clause, ref p_error_msg);

            try
            {
                if (!string.IsNullOrEmpty(p_error_msg))
                {
                    success = false;
                }

                else
                {
                    while (true)
                    {
                        if (!sql_result.Read())
                            break;

                        // Every row is parsed with the one column map built from the first read on
                        // this set.
                        retval.Add(this.parse_db_data(sql_result, p_options));
                    }
                }
            }

            finally
            {
                if (sql_result != null)
                    sql_result.Dispose();

                Odbc_intf.return_persistent_connection(cxn);
            }

            if (success)
                return retval;
            else
                return null;
        }

        /// <summary>
        /// Reads all matching rows and keeps the first, since no LIMIT is added; a caller wanting
        /// one row from the server can put LIMIT 1 in the clause. Returns null on error or when
        /// nothing matches.
        /// </summary>
        public TABLE_CLASS find_single(string p_where_clause, out string p_error_msg)
        {
            TABLE_CLASS             retval;
            List<TABLE_CLASS>       rows    = this.find_list(p_where_clause, out p_error_msg);

            if (!string.IsNullOrEmpty(p_error_msg))
            {
                retval  = default(TABLE_CLASS);
            }

            else if (rows.Count == 0)
            {
                retval = default(TABLE_CLASS);
            }

            else
            {
                retval   = rows[0];
            }

            return retval;
        }

        /// <summary>
        /// Flags passed by the public write methods to db_operation. The statement verb comes from
        /// the first set flag in the order update, delete, replace, insert ignore, and is plain
        /// INSERT when none of these is set.
        /// </summary>
        [Flags]
        private enum Db_xqt_options
        {
            k_get_insert_id     = 1 << 0,
            k_set_modify        = 1 << 1,
            k_set_create        = 1 << 2,
            k_do_update         = 1 << 3,
            k_do_delete         = 1 << 4,
            k_do_insert_ignore  = 1 << 5,
            k_do_replace        = 1 << 6
        }

        /// <summary>
        /// Builds one statement from p_object, runs it, and returns true only when p_error_msg
        /// stays empty. It also writes into p_object: create and modify stamps, defaults filled in
        /// for empty fields, and the generated ID when k_get_insert_id applies. p_user_id is stored
        /// only into CreateUserID and ModifyUserID.
        /// </summary>
        private bool db_operation(TABLE_CLASS p_object, Db_xqt_options p_options, int p_user_id, string p_update_if_exists_fields, out string p_error_msg)
        {
            p_error_msg = null;

            string[]        update_fields = null;

            // True only for INSERT, INSERT IGNORE and REPLACE with no update field list. In this
            // insert mode, null or zero values are replaced by the column default or left out so
            // the database applies its own; in the other modes they are written as NULL or 0.
            bool    no_create_update = true;

            if (!string.IsNullOrEmpty(p_update_if_exists_fields))
            {
                // Names are compared exactly with m_db_field_name and are not trimmed, so
                // "Count,Name" works, but "Count, Name" yields " Name", which never matches.
                update_fields    = p_update_if_exists_fields.Split(',');
                no_create_update = false;
            }

            StringBuilder   sql         = new StringBuilder();
            StringBuilder   update_sql  = new StringBuilder();

            if ((p_options & Db_xqt_options.k_do_update) != 0)
            {
                sql.Append("UPDATE ");
                no_create_update = false;
            }

            else if ((p_options & Db_xqt_options.k_do_delete) != 0)
            {
                sql.Append("DELETE FROM ");
                no_create_update = false;
            }

            else if ((p_options & Db_xqt_options.k_do_replace) != 0)
            {
                sql.Append("REPLACE ");
            }

            else if ((p_options & Db_xqt_options.k_do_insert_ignore) != 0)
            {
                sql.Append("INSERT IGNORE ");
            }

            else
            {
                sql.Append("INSERT ");
            }

            // Gives e.g. "INSERT t", "UPDATE t" or "DELETE FROM t"; the SET list and the WHERE or
            // ON DUPLICATE KEY clause are appended after the loop.
            sql.Append(m_table_name);

            // get the primary key value, if any
            Property_info[] key_columns     = new Property_info[6];
            string[]        key_strings     = new string[6];
            // Set only to an integer key that is zero on an insert, i.e. the column the database
            // fills and whose new value is read back afterwards.
            Property_info   id_column       = null;
            bool            first_time      = true;
            bool            first_update_field = true;

            for (int i = 0; i < m_property_info.Length; i++)
            {
                // Once a read has built the map, properties absent from that result set are
                // neither written nor used as keys.
                if (m_db_property_to_column_map != null)
                {
                    if (m_db_property_to_column_map[i] < 0)
                        continue;
                }

                try
                {
                    // this just has to work without exception
                    Property_info   the_property_info   = m_property_info[i];
                    string          db_field_name       = the_property_info.m_db_field_name;
                    PropertyInfo    pi                  = the_property_info.m_property;
                    Type            pt                  = pi.PropertyType;

                    string          value_string        = null;

                    bool            special_value_set   = false;

                    if (the_property_info.m_is_primary_key_column)
                    {
                        if (m_num_primary_key_columns == 1)
                        {
                            // only one primary key column
                            if (pt == typeof(int) || pt == typeof(UInt32))
                            {
                                // Only int and UInt32 single keys are recognised; a key of another
                                // type is neither written nor placed in key_strings, so update and
                                // delete on such a class stop with the missing ID error.
                                key_columns[0]     = the_property_info;

                                int value;

                                if (pt == typeof(int))
                                    value          = (int)pi.GetValue(p_object, null);
                                else
                                    value          = (int)(UInt32)pi.GetValue(p_object, null);

                                // For update and delete the key value feeds only the WHERE clause;
                                // e.g. ID 17 gives key_strings[0] "17" and later "WHERE ID = 17".
                                if ((p_options & (Db_xqt_options.k_do_update | Db_xqt_options.k_do_delete)) != 0)
                                {
                                    key_strings[0] = value.ToString();
                                }

                                else if (value == 0)
                                {
                                    // On an insert, a zero ID marks the generated column. The key
                                    // is kept out of SET in every case except a REPLACE with a
                                    // nonzero ID: an INSERT with ID 5 omits the ID, while a
                                    // REPLACE with ID 5 writes "ID = 5" so that it targets that
                                    // row.
                                    id_column = the_property_info;
                                }

                                // a replace names the row it replaces by a set ID
                                special_value_set   = value == 0 || (p_options & Db_xqt_options.k_do_replace) == 0;
                            }
                        }

                        else
                        {
                            // multiple primary key columns
                            if (pt == typeof(int) || pt == typeof(UInt32) || pt == typeof(string))
                            {
                                // m_primary_key_order counts from 1, so order 2 lands in slot 1.
                                // The WHERE loop later reads slots 0 through
                                // m_num_primary_key_columns - 1, so the orders must run without
                                // gaps.
                                int key_index      = the_property_info.m_primary_key_order - 1;

                                key_columns[key_index]     = the_property_info;

                                if (pt == typeof(string))
                                {
                                    // String key parts are wrapped in double quotes after passing
                                    // through Quote, and a null part becomes the bare word NULL.
                                    key_strings[key_index]     = (string)pi.GetValue(p_object, null);

                                    if (key_strings[key_index] == null)
                                        key_strings[key_index] = "NULL";

                                    else
                                        key_strings[key_index] = '"' + Lynx_odbc_intf_base.Quote(key_strings[key_index]) + '"';
                                }

                                else
                                {
                                    int value;

                                    if (pt == typeof(UInt32))
                                        value           = (int)(UInt32)pi.GetValue(p_object, null);
                                    else
                                        value           = (int)pi.GetValue(p_object, null);

                                    // Only an auto-increment key part that is zero is treated as
                                    // generated. On inserts, all composite key parts, zero or not,
                                    // still go into SET.
                                    if (value == 0 && the_property_info.m_is_auto_increment_column)
                                        id_column       = the_property_info;

                                    key_strings[key_index]     =  value.ToString();
                                }

                                // On update and delete, composite key parts appear only in the
                                // WHERE clause.
                                if ((p_options & (Db_xqt_options.k_do_update | Db_xqt_options.k_do_delete)) != 0)
                                    special_value_set          = true;
                            }
                        }
                    }

                    else if ((p_options & Db_xqt_options.k_do_delete) != 0)
                    {
                        // A delete writes no SET list: every non-key column is skipped, leaving
                        // "DELETE FROM t WHERE ...".
                        special_value_set   = true;
                    }

                    else if (db_field_name == "CreateTime")
                    {
                        // Field names are matched exactly and case-sensitively. With k_set_create
                        // the object gets the local DateTime.Now, which is then written; without
                        // it the creation column is left out, so updates never change it.
                        if ((p_options & Db_xqt_options.k_set_create) != 0)
                        {
                            if (pt == typeof(DateTime))
                                pi.SetValue(p_object, DateTime.Now, null);
                        }

                        else
                        {
                            special_value_set = true;
                        }
                    }

                    else if (db_field_name == "CreateUserID")
                    {
                        // CreateUserID takes p_user_id only on inserts with k_set_create; all
                        // other writes leave the column out.
                        if ((p_options & Db_xqt_options.k_set_create) != 0)
                        {
                            if (pt == typeof(int) || pt == typeof(int?))
                                pi.SetValue(p_object, p_user_id, null);
                        }

                        else
                        {
                                special_value_set = true;
                        }
                    }

                    else if (db_field_name == "ModifyTime")
                    {
                        // ModifyTime is stamped with the local time when k_set_modify is set;
                        // otherwise the object's current value is written like any other column.
                        if ((p_options & Db_xqt_options.k_set_modify) != 0)
                        {
                            if (pt == typeof(DateTime))
                                pi.SetValue(p_object, DateTime.Now, null);
                        }
                    }

                    else if (db_field_name == "ModifyUserID")
                    {
                        // ModifyUserID likewise takes p_user_id only under k_set_modify, and
                        // otherwise writes the object's value.
                        if ((p_options & Db_xqt_options.k_set_modify) != 0)
                        {
                            if (pt == typeof(int) || pt == typeof(int?))
                                pi.SetValue(p_object, p_user_id, null);
                        }
                    }

                    // Keys, delete columns and unstamped creation columns stop here, before any
                    // value text is produced.
                    if (special_value_set)
                        continue;

                    if (pt == typeof(bool))
                    {
                        bool    bool_value  = (bool)pi.GetValue(p_object, null);

                        // Bools mapped to an enum column write '1' for true and NULL for false;
                        // plain bools write 1 or 0.
                        if (the_property_info.m_bool_is_enum)
                        {
                            // mysql dictates that enums be single quoted
                            if (bool_value)
                                value_string  = "'1'";
                            else
                                value_string    = "NULL";
                        }

                        else
                        {
                            if (bool_value)
                                value_string    = "1";
                            else
                                value_string    = "0";
                        }
                    }

                    else if (pt == typeof(string))
                    {
                        string  string_value   = (string)pi.GetValue(p_object, null);

                        if (string_value == null)
                        {
                            // A null password is left out entirely, so an update keeps whatever
                            // the column already holds.
                            if (the_property_info.m_is_password_field)
                            {
                                // cannot write password fields that do not have password hashes
                            }

                            else if (no_create_update)
                            {
                                // In insert mode a null string takes m_default_value, which is
                                // also stored into the object; with no default the column is left
                                // out.
                                if (the_property_info.m_default_value != null)
                                {
                                    string  use_this_value  = (string)the_property_info.m_default_value;

                                    if (use_this_value != null)
                                    {
                                        pi.SetValue(p_object, use_this_value, null);
                                        value_string = '"' + Lynx_odbc_intf_base.Quote(use_this_value) + '"';
                                    }
                                }
                            }

                            else
                                value_string    = "NULL";
                        }

                        else
                        {
                            // Non-null strings are wrapped in double quotes after passing through
                            // Quote; password values are further wrapped in PASSWORD(...), so the
                            // server computes what gets stored.
                            value_string = '"' + Lynx_odbc_intf_base.Quote(string_value) + '"';

                            if (the_property_info.m_is_password_field)
                            {
                                value_string    = "PASSWORD(" + value_string + ')';
                            }
                        }
                    }

                    else if (pt == typeof(DateTime?))
                    {
                        DateTime?   datetime_value  = (DateTime?)pi.GetValue(p_object, null);

                        // A null date is written as NULL, except in insert mode, where the column
                        // is left out.
                        if (datetime_value == null)
                        {
                            if (!no_create_update)
                                value_string    = "NULL";
                        }

                        else
                        {
                            // Date-only columns become a double-quoted yyyy-MM-dd. Other columns
                            // become a double-quoted yyyy-MM-dd, a literal T, then HH:mm:ss with
                            // six fractional digits; the separators are literals, so the culture
                            // cannot change them.
                            if (the_property_info.m_is_date_only)
                                value_string = datetime_value.Value.ToString("'\"'yyyy'-'MM'-'dd'\"'");
                            else
                                value_string = datetime_value.Value.ToString("'\"'yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'ffffff'\"'");
                        }
                    }

                    else if (pt == typeof(DateTime))
                    {
                        string  default_string  =  the_property_info.m_default_value as string;

                        // A non-nullable DateTime whose column default is CURRENT_TIMESTAMP is
                        // never written, so the database supplies the time, even when CreateTime
                        // or ModifyTime was stamped on the object above.
                        if (default_string != "CURRENT_TIMESTAMP")
                        {
                            // special hack
                            DateTime    datetime_value  = (DateTime)pi.GetValue(p_object, null);

                            if (the_property_info.m_is_date_only)
                                value_string = datetime_value.ToString("'\"'yyyy'-'MM'-'dd'\"'");
                            else
                                value_string = datetime_value.ToString("'\"'yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'ffffff'\"'");
                        }
                    }

                    else if (pt == typeof(int?))
                    {
                        int? value  =  (int?)pi.GetValue(p_object, null);

                        // In insert mode a null takes the default, parsed with invariant culture
                        // and stored into the object; e.g. default "7" writes 7 and sets the
                        // property to 7. With no default the column is left out. In other modes
                        // null is written as NULL.
                        if (no_create_update && value == null)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                int new_value   = int.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else if (value != null)
                        {
                            value_string    = value.Value.ToString();
                        }

                        else
                            value_string = "NULL";
                    }

                    else if (pt == typeof(int))
                    {
                        int value  =  (int)pi.GetValue(p_object, null);

                        // Non-nullable numbers treat zero as unset in insert mode: 0 with default
                        // "5" writes 5 and sets the property to 5, while 0 with no default leaves
                        // the column out. In update mode 0 is written as 0.
                        if (no_create_update && value == 0)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                int new_value   = int.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else
                        {
                            value_string    = value.ToString();
                        }
                    }

                    else if (pt == typeof(UInt32?))
                    {
                        // The remaining numeric types repeat the int? and int patterns, each
                        // parsing the default string with its own type's Parse, so the default
                        // must fit that type.
                        UInt32?    value = (UInt32?)pi.GetValue(p_object, null);

                        if (no_create_update && value == null)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                UInt32 new_value   = UInt32.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else if (value != null)
                        {
                            value_string    = value.Value.ToString();
                        }

                        else
                            value_string = "NULL";
                    }

                    else if (pt == typeof(UInt32))
                    {
                        UInt32    value = (UInt32)pi.GetValue(p_object, null);

                        if (no_create_update && value == 0)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                UInt32 new_value   = UInt32.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else
                            value_string    = value.ToString();
                    }

                    else if (pt == typeof(byte?))
                    {
                        byte?    value = (byte?)pi.GetValue(p_object, null);

                        if (no_create_update && value == null)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                byte new_value   = byte.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else if (value != null)
                        {
                            value_string    = value.Value.ToString();
                        }

                        else
                            value_string = "NULL";
                    }

                    else if (pt == typeof(byte))
                    {
                        byte    value = (byte)pi.GetValue(p_object, null);

                        if (no_create_update && value == 0)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                byte new_value   = byte.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else
                            value_string    = value.ToString();
                    }

                    else if (pt == typeof(sbyte?))
                    {
                        sbyte?    value = (sbyte?)pi.GetValue(p_object, null);

                        if (no_create_update && value == null)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                sbyte new_value   = sbyte.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else if (value != null)
                        {
                            value_string    = value.Value.ToString();
                        }

                        else
                            value_string = "NULL";
                    }

                    else if (pt == typeof(sbyte))
                    {
                        sbyte    value = (sbyte)pi.GetValue(p_object, null);

                        if (no_create_update && value == 0)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                sbyte new_value   = sbyte.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else
                            value_string    = value.ToString();
                    }

                    else if (pt == typeof(float?))
                    {
                        // Floats are formatted with invariant culture, so 1.5 is written as 1.5
                        // and never as 1,5 under a comma-decimal culture.
                        float?   value  =  (float?)pi.GetValue(p_object, null);

                        if (no_create_update && value == null)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                float new_value   = float.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else if (value != null)
                        {
                            value_string    = value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }

                        else
                            value_string = "NULL";
                    }

                    else if (pt == typeof(float))
                    {
                        float value  =  (float)pi.GetValue(p_object, null);

                        if (no_create_update && value == 0)
                        {
                            if (the_property_info.m_default_value != null)
                            {
                                value_string    = (string)the_property_info.m_default_value;
                                float new_value   = float.Parse(value_string, System.Globalization.CultureInfo.InvariantCulture);
                                pi.SetValue(p_object, new_value, null);
                            }
                        }

                        else
                        {
                            value_string    = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }

                    else if (the_property_info.m_enum_property != null)
                    {
                        object  enum_object = pi.GetValue(p_object, null);
                        // The numeric value decides whether the enum counts as unset, while the
                        // text form is what gets written, since the column holds enum or set
                        // names.
                        long? enum_long_value   = Dorvotro_db_context.get_enum_value_to_long(pt, enum_object);

                        // mysql requires the passage of enum strings
                        if (the_property_info.m_enum_is_flags)
                            value_string    = Dorvotro_db_context.enum_flags_to_string(pt, enum_object);
                        else
                            value_string    = Dorvotro_db_context.enum_to_string(pt, enum_object);

                        // Null text means no name was produced: it is written as NULL in update
                        // mode and left out in insert mode.
                        if (value_string == null)
                        {
                            if (!no_create_update)
                                value_string    = "NULL";
                        }

                        else if (no_create_update && (!enum_long_value.HasValue || enum_long_value.Value == 0))
                        {
                            // In insert mode, an enum that is zero or has no numeric value takes a
                            // nonzero default, which is stored into the object and rendered again
                            // as text; a zero default keeps the original text.
                            if (the_property_info.m_default_value != null)
                            {
                                long  new_long              = Dorvotro_db_context.get_enum_value_to_long(pt, the_property_info.m_default_value).Value;

                                if (new_long != 0)
                                {
                                    set_enum_value_from_long(p_object, the_property_info, new_long);

                                    // this is inefficient but will probably only happen once per run
                                    if (the_property_info.m_enum_is_flags)
                                        value_string    = Dorvotro_db_context.enum_flags_to_string(pt, new_long);
                                    else
                                        value_string    = Dorvotro_db_context.enum_to_string(pt, new_long);
                                }
                            }

                            // The text, defaulted or not, is then double-quoted before being
                            // written.
                            value_string    = '"' + value_string + '"';
                        }

                        else
                        {
                            value_string    = '"' + value_string + '"';
                        }
                    }

                    else if (pt == typeof(byte[]))
                    {
                        // Byte arrays become a hex literal x'...' built by
                        // Basics.convert_bin_to_hex, and null becomes NULL.
                        byte[] binary_value = (byte[])pi.GetValue(p_object, null);

                        if (binary_value == null)
                        {
                            value_string    = "NULL";
                        }

                        else
                        {
                            value_string    = "x'" + Basics.convert_bin_to_hex(binary_value) + '\'';
                        }
                    }

                    else
                    {
                        // not a type that we know how to store
                    }

                    // Columns whose value_string stayed null are left out. Example: Name "x" and
                    // Age 3 give "INSERT t SET Name = "x", Age = 3". A column also listed in
                    // update_fields is copied into update_sql with the same value.
                    if (value_string != null)
                    {
                        if (first_time)
                            sql.Append(" SET ");
                        else
                            sql.Append(", ");

                        first_time = false;
                        sql.Append(the_property_info.m_db_field_name);
                        sql.Append(" = ");
                        sql.Append(value_string);

                        if (update_fields != null)
                        {
                            if (Array.IndexOf(update_fields, the_property_info.m_db_field_name) >= 0)
                            {
                                if (!first_update_field)
                                    update_sql.Append(", ");
                                first_update_field = false;

                                update_sql.Append(the_property_info.m_db_field_name);
                                update_sql.Append(" = ");
                                update_sql.Append(value_string);
                            }
                        }
                    }
                }

                catch (Exception e)
                {
                    // A failure on any one property is recorded and ends the loop; nothing is then
                    // sent to the database.
                    p_error_msg  = e.Message;
                }

                if (!string.IsNullOrEmpty(p_error_msg))
                    break;
            }

            if (string.IsNullOrEmpty(p_error_msg))
            {
                if ((p_options & (Db_xqt_options.k_do_update | Db_xqt_options.k_do_delete)) != 0)
                {
                    sql.Append(" WHERE ");

                    if (m_num_primary_key_columns == 1)
                    {
                        // A missing single key returns false here, before any connection is taken.
                        if (key_strings[0] == null)
                        {
                            p_error_msg  = "Update for a record that does not have an ID set.";
                            return false;
                        }

                        sql.Append(key_columns[0].m_db_field_name);
                        sql.Append(" = ");
                        sql.Append(key_strings[0]);
                    }

                    else
                    {
                        // Key parts are joined with AND in key order, e.g. "WHERE A = 1 AND B =
                        // "x"".
                        for (int i = 0; i < m_num_primary_key_columns; i++)
                        {
                            if (i > 0)
                                sql.Append(" AND ");

                            sql.Append(key_columns[i].m_db_field_name);
                            sql.Append(" = ");
                            sql.Append(key_strings[i]);
                        }
                    }
                }

                else if (!first_update_field)
                {
                    // Added only when at least one listed field was written. Example: add_record
                    // with "Count" on Name "x" and Count 3 sends "INSERT t SET Name = "x", Count =
                    // 3 ON DUPLICATE KEY UPDATE Count = 3".
                    sql.Append(" ON DUPLICATE KEY UPDATE ");
                    sql.Append(update_sql.ToString());
                }

                // The connection is taken only after the statement is complete; a null connection
                // leaves the message from get_persistent_connection, so the method returns false.
                OdbcConnection cxn = Odbc_intf.get_persistent_connection(m_db_context.m_odbc_connection_string, out p_error_msg);

                if (cxn != null)
                    Odbc_intf.db_nonquery_ex(cxn, sql.ToString(), ref p_error_msg);

                // The ID is read back on the same connection because MySQL's last_insert_id() is
                // per connection. This is skipped when no zero generated key was found, such as a
                // REPLACE with a set ID.
                if ((p_options & Db_xqt_options.k_get_insert_id) != 0 && string.IsNullOrEmpty(p_error_msg))
                {
                    if (id_column != null)
                    {
                        try
                        {
                            PropertyInfo        pi      = id_column.m_property;
                            Type                pt      = pi.PropertyType;


                            object oInsertId    = Odbc_intf.db_scalar_query(cxn, "SELECT last_insert_id()", ref p_error_msg);

                            // The provider may return the ID as long or decimal; each is narrowed
                            // to the property type, e.g. long 42 becomes int 42.
                            if (pt == typeof(int) && oInsertId is long)
                                pi.SetValue(p_object, (int)(long)oInsertId, null);
                            else if (pt == typeof(int) && oInsertId is decimal)
                                pi.SetValue(p_object, (int)(decimal)oInsertId, null);
                            else if (pt == typeof(UInt32) && oInsertId is long)
                                pi.SetValue(p_object, (UInt32)(long)oInsertId, null);
                            else if (pt == typeof(UInt32) && oInsertId is decimal)
                                pi.SetValue(p_object, (UInt32)(decimal)oInsertId, null);
                            else
                                pi.SetValue(p_object, oInsertId, null);
                        }

                        catch (Exception e)
                        {
                            p_error_msg  = e.Message;
                        }
                    }
                }

                // Returned on success and failure alike, but only when one was obtained.
                if (cxn != null)
                    Odbc_intf.return_persistent_connection(cxn);
            }

            return string.IsNullOrEmpty(p_error_msg);
        }

        /// <summary>
        /// Use p_update_if_exists to selectively set the fields that you want but only if the record exists and the adding happens.
        /// </summary>
        /// <param name="p_object"></param>
        /// <param name="p_error_msg"></param>
        /// <returns></returns>
        public bool add_record(TABLE_CLASS p_object, string p_update_if_exists_fields, out string p_error_msg)
        {
            // Options 0 gives a plain INSERT in insert mode unless update fields are given; no
            // audit columns are stamped and the new ID is not read back.
            return this.db_operation(p_object, 0, 0, p_update_if_exists_fields, out p_error_msg);
        }

        public bool insert_record(TABLE_CLASS p_object, int p_user_id, out string p_error_msg)
        {
            Db_xqt_options options = Db_xqt_options.k_get_insert_id;

            // A zero user ID stamps nothing: the creation columns are left out and ModifyTime
            // keeps the object's value.
            if (p_user_id != 0)
                options |=   Db_xqt_options.k_set_modify | Db_xqt_options.k_set_create;

            return this.db_operation(p_object, options, p_user_id, null, out p_error_msg);
        }

        public bool insert_record(TABLE_CLASS p_object, out string p_error_msg)
        {
            return this.db_operation(p_object, Db_xqt_options.k_get_insert_id, 0, null, out p_error_msg);
        }

        public bool insert_ignore_record(TABLE_CLASS p_object, out string p_error_msg)
        {
            // INSERT IGNORE in insert mode; no audit stamps, and any generated ID is not read
            // back.
            return this.db_operation(p_object, Db_xqt_options.k_do_insert_ignore, 0, null, out p_error_msg);
        }

        public bool replace_record(TABLE_CLASS p_object, out string p_error_msg)
        {
            // A REPLACE reads back a generated ID only when the object's ID was zero.
            return this.db_operation(p_object, Db_xqt_options.k_get_insert_id | Db_xqt_options.k_do_replace, 0, null, out p_error_msg);
        }

        public bool update_record(TABLE_CLASS p_object, int p_user_id, out string p_error_msg)
        {
            Db_xqt_options options = Db_xqt_options.k_do_update;

            // Updates never set k_set_create, so the creation columns are always left out of an
            // UPDATE.
            if (p_user_id != 0)
                options |=  Db_xqt_options.k_set_modify;

            return this.db_operation(p_object, options, p_user_id, null, out p_error_msg);
        }

        public bool update_record(TABLE_CLASS p_object, out string p_error_msg)
        {
            return this.db_operation(p_object, Db_xqt_options.k_do_update, 0, null, out p_error_msg);
        }

        /// <summary>
        /// Will do a one by one delete as specified by the primary key column(s)
        /// </summary>
        /// <param name="p_object"></param>
        /// <returns></returns>
        /// 
        public bool delete_record(TABLE_CLASS p_object)
        {
            // The error text is discarded; the caller sees only true or false.
            return this.db_operation(p_object, Db_xqt_options.k_do_delete, 0, null, out _);
        }

        public bool delete_record_list(List<TABLE_CLASS> p_object)
        {
            // Each object gets its own DELETE statement; the loop stops at the first failure, and
            // earlier deletes stay done.
            foreach (TABLE_CLASS obj in p_object)
            {
                if (!this.db_operation(obj, Db_xqt_options.k_do_delete, 0, null, out _))
                    return false;
            }

            return true;
        }

        public bool delete_record_with_where(string p_where_clause)
        {
            return this.delete_record_with_where_clause(p_where_clause, out string out_msg);
        }

        public bool delete_record_with_where_clause(string p_where_clause, out string p_error_msg)
        {
            bool                success;
            OdbcConnection     cxn;

            success     = false;

            cxn = Odbc_intf.get_persistent_connection(m_db_context.m_odbc_connection_string, out p_error_msg);

            if (cxn == null)
                return false;

            // Example: "WHERE Age > 3" on table t gives "delete FROM t WHERE Age > 3"; an empty
            // clause deletes every row.
            string      sql = "delete FROM " + m_table_name + " " + p_where_clause;

            // The statement is run through the query call and the reader is only disposed; success
            // means no error text came back.
            using (OdbcDataReader   sql_result = Odbc_intf.db_query_ex(cxn, sql, ref p_error_msg))
            {
                if (string.IsNullOrEmpty(p_error_msg))
                    success    = true;
            }

            // The connection is handed back whether or not the delete succeeded.
            Odbc_intf.return_persistent_connection(cxn);
            return success;
        }

        /// <summary>
        /// Knock yourself out. Example:
        /// 
        /// p_the_db_set.update_by_sql("specimen_total = specimen_total + 1");
        /// 
        /// </summary>
        /// <param name="p_sql_string"></param>
        /// <returns></returns>
        /// 
        public int update_by_sql(string p_sql_string)
        {
            return this.update_by_sql(p_sql_string, out string error);
        }

        public int update_by_sql(string p_sql_string, out string p_error_msg)
        {
            OdbcConnection     cxn = Odbc_intf.get_persistent_connection(m_db_context.m_odbc_connection_string, out p_error_msg);

            if (cxn == null)
                return 0;

            // The caller's text follows SET exactly as given, so the summary example updates every
            // row unless the text ends with its own WHERE. Returns the affected row count, or 0
            // when no connection is available.
            int rows_affected   = Odbc_intf.db_nonquery_ex(cxn, "UPDATE " + m_table_name + " SET " + p_sql_string, ref p_error_msg);

            Odbc_intf.return_persistent_connection(cxn);
            return rows_affected;
        }

        public static void set_enum_value(TABLE_CLASS p_the_object, Property_info p_property_info, object p_db_value)
        {
            // m_enum_property is the enum type the property holds, used below to box the combined
            // value.
            Type    type    = p_property_info.m_enum_property;

            long    value_long = 0;

            // in mysql, the value in the database is actually a string
            string  string_set  = (string)p_db_value;

            // The names are split at commas, and each one found in m_enum_values_map is ORed in;
            // e.g. "a,c" with a = 1 and c = 4 gives 5. Unknown names add nothing, and null or
            // empty text gives 0.
            if (!string.IsNullOrEmpty(string_set))
            {
                string[] enum_values    = string_set.Split(',');

                for (int i = 0; i < enum_values.Length; i++)
                {
                    if (p_property_info.m_enum_values_map.TryGetValue(enum_values[i], out long member_value))
                        value_long      |= member_value;
                }
            }

            // Enum.ToObject boxes the combined number as the enum type, even when no single member
            // has that exact value.
            Object  the_enum    = Enum.ToObject(type, value_long);

            p_property_info.m_property.SetValue(p_the_object, the_enum, null);
        }

        private static void set_enum_value_from_long(TABLE_CLASS p_the_object, Property_info p_property_info, long p_value)
        {
            // The type code of an enum type is that of its underlying integer type, so only
            // long-based enums receive the long; all others get the value narrowed to int.
            TypeCode    type_code   = Type.GetTypeCode(p_property_info.m_enum_property);

            if (type_code == TypeCode.Int64)
                p_property_info.m_property.SetValue(p_the_object, p_value, null);
            else
                p_property_info.m_property.SetValue(p_the_object, (int)p_value, null);
        }

    }
}
