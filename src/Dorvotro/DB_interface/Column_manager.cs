/*
 * Turns a table class into column and key descriptions by reflection. gen_columns_from_type takes
 * the table name from TableAttribute and makes one Column_description per public instance
 * property. It builds Db_key_description entries from each property's IndexAttribute and
 * ForeignKeyAttribute, taking database field names from Property_info. Two helpers map enum
 * members to their database text and to a long.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Dorvotro.DB_interface
{
  /// <summary>
  /// One column of a table class, as its property and attributes describe it.
  /// </summary>
  public class Column_description
  {
    public Property_info  m_property_info ;
    /// <summary>
    /// Zero unless the property carries StringLengthAttribute.
    /// </summary>
    public int            m_string_length ;
    public bool           m_is_timestamp ;
  }

  /// <summary>
  /// One index, or one foreign key, of a table class. m_column_names are in index order.
  /// </summary>
  public class Db_key_description
  {
    public string         m_name ;
    public bool           m_is_unique ;
    /// <summary>
    /// For an index this is filled only after every property has been read; a foreign key has
    /// exactly one column.
    /// </summary>
    public List<string>   m_column_names = new List<string>() ;
    /// <summary>
    /// m_ref_table, m_ref_column and the two actions are set only when this is true.
    /// </summary>
    public bool           m_is_foreign_key ;
    public string         m_ref_table ;
    public string         m_ref_column ;
    public Fk_constraint  m_on_delete ;
    public Fk_constraint  m_on_update ;
  }

  public static class Column_manager
  {
    /// <summary>
    /// Appends to the caller's lists rather than clearing them; p_table_name stays null when the
    /// class has no TableAttribute.
    /// </summary>
    public static void gen_columns_from_type( Type p_type , List<Column_description> p_columns , List<Db_key_description> p_keys , out string p_table_name )
    {
      p_table_name = null ;
      foreach ( object l_a in p_type.GetCustomAttributes(false) )
      {
        TableAttribute l_table_attribute = l_a as TableAttribute ;
        if ( l_table_attribute != null )
          p_table_name = l_table_attribute.Name ;
      }

      Dictionary<string , SortedList<int , string>> l_index_columns = new Dictionary<string , SortedList<int , string>>() ;
      Dictionary<string , Db_key_description>       l_indexes = new Dictionary<string , Db_key_description>() ;
      foreach ( PropertyInfo l_prop in p_type.GetProperties( BindingFlags.Public | BindingFlags.Instance ) )
      {
        Column_description l_column = new Column_description() ;
        l_column.m_property_info = Property_info.create_from_property( l_prop ) ;
        string l_field_name = l_column.m_property_info.m_db_field_name ;
        p_columns.Add( l_column ) ;

        foreach ( object l_a in l_prop.GetCustomAttributes(false) )
        {
          StringLengthAttribute l_length_attribute = l_a as StringLengthAttribute ;
          if ( l_length_attribute != null )
            l_column.m_string_length = l_length_attribute.Length ;

          if ( l_a is TimestampAttribute )
            l_column.m_is_timestamp = true ;

          IndexAttribute l_index_attribute = l_a as IndexAttribute ;
          if ( l_index_attribute != null )
          {
            Db_key_description l_index ;
            // Index attributes with the same name merge into one entry whatever property carries
            // them, so a composite index is declared by naming it on each of its columns.
            if ( ! l_indexes.TryGetValue( l_index_attribute.m_name , out l_index ) )
            {
              l_index = new Db_key_description() ;
              l_index.m_name = l_index_attribute.m_name ;
              l_indexes[l_index.m_name] = l_index ;
              l_index_columns[l_index.m_name] = new SortedList<int , string>() ;
              p_keys.Add( l_index ) ;
            }
            // ORed, so one unique attribute makes the whole index unique.
            l_index.m_is_unique |= l_index_attribute.is_unique ;
            // Columns are keyed by m_order; a second column given the same order in one index
            // replaces the first.
            l_index_columns[l_index.m_name][l_index_attribute.m_order] = l_field_name ;
          }

          ForeignKeyAttribute l_fk_attribute = l_a as ForeignKeyAttribute ;
          if ( l_fk_attribute != null )
          {
            // Each foreign key attribute makes its own one-column entry, and entries with the same
            // name are not merged.
            Db_key_description l_fk = new Db_key_description() ;
            l_fk.m_name = l_fk_attribute.m_name ;
            l_fk.m_is_foreign_key = true ;
            l_fk.m_column_names.Add( l_field_name ) ;
            l_fk.m_ref_table = l_fk_attribute.table ;
            l_fk.m_ref_column = l_fk_attribute.column ;
            l_fk.m_on_delete = l_fk_attribute.m_on_delete ;
            l_fk.m_on_update = l_fk_attribute.m_on_update ;
            p_keys.Add( l_fk ) ;
          }
        }
      }
      // SortedList yields columns by ascending order, so a property at order 1 and one at order 0
      // list the order-0 field first.
      foreach ( KeyValuePair<string , SortedList<int , string>> l_pair in l_index_columns )
        l_indexes[l_pair.Key].m_column_names.AddRange( l_pair.Value.Values ) ;
    }

    /// <summary>
    /// The database text of an enum member: "k_printer" is stored as "printer".
    /// </summary>
    public static string gen_odbc_enum_name( string p_name )
    {
      if ( p_name.StartsWith("k_") )
        return p_name.Substring(2) ;
      return p_name ;
    }

    public static long get_enum_value( Array p_values , int p_index , TypeCode p_type_code )
    {
      object l_value = p_values.GetValue( p_index ) ;
      // Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue, so UInt64 enums
      // are cast unchecked instead: ulong.MaxValue becomes -1.
      if ( p_type_code == TypeCode.UInt64 )
        return unchecked( (long) Convert.ToUInt64( l_value ) ) ;
      return Convert.ToInt64( l_value ) ;
    }
  }
}
