/*
 * Provides a database context whose Dorvotro_db_set<T> properties are filled by reflection, and
 * which runs ODBC commands on connections borrowed from Odbc_intf's persistent pool. It also has
 * helpers that turn enum values into the names written to the database. Property_info gathers
 * per-property column metadata: the column name, an enum name-to-value map, a flags marker, and
 * settings from attributes such as key order, default, required, date-only, password and
 * bool-as-enum. Each command takes a connection with get_persistent_connection and must hand it
 * back with return_persistent_connection. Enum names pass through
 * Column_manager.gen_odbc_enum_name both when the map is built and when values are rendered, so
 * both sides use the same spelling.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq.Expressions;

using System.ComponentModel;

using System.Reflection;



namespace Dorvotro.DB_interface
{
  /// <summary>
  /// Context whose Dorvotro_db_set&lt;T&gt; properties are filled in by the constructor; each
  /// command borrows a pooled connection and hands it back afterwards.
  /// </summary>
  public class Dorvotro_db_context
  {
    /// <summary>
    /// Passed to Odbc_intf.get_persistent_connection by every command method of this context.
    /// </summary>
    public string             m_odbc_connection_string ;

    public Dorvotro_db_context( string p_config_conn_string , string p_odbc_connection_string )
    {
      m_odbc_connection_string = p_odbc_connection_string ;

      // Automatically set Dorvotro_db_set<C> fields with actual database set
      foreach ( PropertyInfo l_prop in GetType().GetProperties() )
      {
        Type l_prop_type = l_prop.PropertyType ;
        // Only properties whose declared type is exactly Dorvotro_db_set<T> for some T are filled;
        // properties of any other type, including non-generic ones, are skipped.
        if ( (! l_prop_type.IsGenericType) || (l_prop_type.GetGenericTypeDefinition() != typeof(Dorvotro_db_set<>)) )
          continue ;
        // Each Dorvotro_db_set<T> must have a public constructor taking just the context; without
        // one l_ctor_info is null and the Invoke below throws.
        ConstructorInfo l_ctor_info = l_prop_type.GetConstructor( new Type[]{typeof(Dorvotro_db_context)} ) ;
        l_prop.SetValue( this , l_ctor_info.Invoke( new object[]{this} ) ) ;
      }
    }
    /// <summary>
    /// Returns false when no connection is available, with the row count left at 0, or when
    /// db_nonquery_ex leaves a non-empty error message. Otherwise the row count is whatever
    /// db_nonquery_ex returns.
    /// </summary>
    public bool simple_non_query( string p_query , out int p_rows_affected , params object[] p_params )
    {
      p_rows_affected = 0 ;
      bool          l_func_return = true ;
      string        l_error_msg ;

      OdbcConnection l_connection = Odbc_intf.get_persistent_connection( m_odbc_connection_string , out l_error_msg ) ;
      if ( l_connection == null )
        return false ;

      p_rows_affected = Odbc_intf.db_nonquery_ex( l_connection , p_query , ref l_error_msg , p_params ) ;
      // Failure is judged only by the error message, not by the row count, so a command that
      // touches zero rows still returns true.
      if ( ! string.IsNullOrEmpty( l_error_msg) )
        l_func_return = false ;
      Odbc_intf.return_persistent_connection( l_connection ) ;
      return l_func_return ;
    }
    public bool simple_non_query( string p_query , params object[] p_params )
    {
      int         l_rows_affected ;
   
      return simple_non_query( p_query , out l_rows_affected , p_params ) ;
    }
    public bool simple_non_query( string p_query )
    {
      int         l_rows_affected ;
   
      // Passing the null literal makes p_params itself null, not an empty array.
      return simple_non_query( p_query , out l_rows_affected , null ) ;
    }
    /// <summary>
    /// Accepts an enum or a Nullable of an enum; any other type gives null, and so does a null
    /// value of a nullable enum. Int64-based enums are unboxed directly; others go through
    /// Convert.ToInt64, so a byte-based member of value 200 gives 200.
    /// </summary>
    public static long? get_enum_value_to_long( Type p_enum_type , object p_enum_value )
    {
      if ( p_enum_type.BaseType != typeof(Enum) )
      {
        if ( p_enum_type.IsGenericType && p_enum_type.GetGenericTypeDefinition() == typeof(Nullable<>) && p_enum_type.GetGenericArguments()[0].BaseType == typeof(Enum) )
        {
          if ( p_enum_value == null )
            return null ;
          p_enum_type = p_enum_type.GetGenericArguments()[0] ;
        }
        else
          return null ;
      }

      TypeCode l_type_code = Type.GetTypeCode( p_enum_type ) ;
      long    l_enum_long_value ;

      if ( l_type_code == TypeCode.Int64 )
        l_enum_long_value = (long) p_enum_value ;
      else
        l_enum_long_value = Convert.ToInt64( p_enum_value ) ;

      return l_enum_long_value ;
    }
    public static string enum_flags_to_string( Type p_enum_type , object p_enum_value )
    {
      if ( p_enum_type.BaseType != typeof(Enum) )
      {
        if ( p_enum_type.IsGenericType && p_enum_type.GetGenericTypeDefinition() == typeof(Nullable<>) && p_enum_type.GetGenericArguments()[0].BaseType == typeof(Enum) )
        {
          if ( p_enum_value == null )
            return null ;
          p_enum_type = p_enum_type.GetGenericArguments()[0] ;
        }
        else
          return null ;
      }

      string      l_return ;
      long        l_flag_value ;
      string      l_flag_name ;
      // At this point p_enum_type is a plain enum type, so get_enum_value_to_long returns a value
      // and .Value does not throw.
      long        l_enum_long_value = get_enum_value_to_long( p_enum_type , p_enum_value ).Value ;

      l_flag_value = 1 ;
      l_return = "" ;
      // Walks the 64 bit positions from the lowest up, looking up single-bit values only. With A=1
      // and B=4, the value 5 yields the mapped names "A,B". A member equal to 3 is never used.
      // Bits without a named member stay set, so the loop then runs all 64 positions. A value of 0
      // gives "".
      for ( int i = 0 ; i < 64 ; i++ , l_flag_value = l_flag_value << 1 )
      {
        if ( l_enum_long_value == 0 )
          break ;        
        if ( (l_enum_long_value & l_flag_value) != 0 )
        {
          l_flag_name = Enum.GetName( p_enum_type , l_flag_value ) ;
          if ( l_flag_name != null )
          {
            l_flag_name = Column_manager.gen_odbc_enum_name( l_flag_name ) ;
            if ( l_return != "" )
              l_return += "," ;
            l_return += l_flag_name ;
            // Clearing each matched bit lets the zero check above end the loop as soon as every
            // named bit is consumed.
            l_enum_long_value &= ~ l_flag_value ;
          }
        }
      }
      
      return l_return ;
    }
    public static string enum_to_string( Type p_enum_type , object p_enum_value )
    {
      if ( p_enum_type.BaseType != typeof(Enum) )
      {
        if ( p_enum_type.IsGenericType && p_enum_type.GetGenericTypeDefinition() == typeof(Nullable<>) && p_enum_type.GetGenericArguments()[0].BaseType == typeof(Enum) )
        {
          if ( p_enum_value == null )
            return null ;
          p_enum_type = p_enum_type.GetGenericArguments()[0] ;
        }
        else
          return null ;
      }

      // GetEnumName returns null for a numeric value with no named member, and that case becomes
      // an empty string rather than null.
      string l_return = p_enum_type.GetEnumName( p_enum_value ) ;
      if ( l_return == null )
        l_return = "" ;
      else
        l_return = Column_manager.gen_odbc_enum_name( l_return ) ;
      return l_return ;
    }
    /// <summary>
    /// Uses the static type T, so a nullable enum argument goes through the Nullable branch and a
    /// null value returns null.
    /// </summary>
    public static string enum_to_string<T>( T p_enum_value )
    {
      return enum_to_string( typeof(T) , p_enum_value ) ;
    }
    public static string enum_flags_to_string<T>( T p_enum_value )
    {
      return enum_flags_to_string( typeof(T) , p_enum_value ) ;
    }
    /// <summary>
    /// Returns the first-column values of every row, an empty list when there are no rows, or null
    /// on failure with p_error_msg set.
    /// </summary>
    public List<int> query_to_int_list( string p_query , out string p_error_msg )
    {
      List<int>       l_return = new List<int>() ;
      bool            l_func_return = true ;

      OdbcConnection l_connection = Odbc_intf.get_persistent_connection( m_odbc_connection_string , out p_error_msg ) ;
      if ( l_connection == null )
        return null ;

      try
      {
        using ( OdbcDataReader l_data_reader = Odbc_intf.db_query_ex( l_connection , p_query , ref p_error_msg ) )
        {
          // The error from db_query_ex is checked before the reader is touched.
          if ( ! string.IsNullOrEmpty( p_error_msg) )
            l_func_return = false ;
          else 
          {
            while ( l_data_reader.Read() )
            {
              object l_sql_value = l_data_reader[0] ;
              // Only values boxed as int are accepted, so a bigint or DBNull value stops reading.
              // Rows already collected are dropped because null is returned.
              if ( ! ( l_sql_value is int ) )
              {
                p_error_msg = "Query does not produce int." ;
                l_func_return = false ;
                break ;
              }
              l_return.Add( (int) l_sql_value ) ;
            }
          }
        }
      }
      finally
      {
        // The connection goes back to the pool before the null result on failure, and when
        // reading throws, so it is returned on every path.
        Odbc_intf.return_persistent_connection( l_connection ) ;
      }
      if ( ! l_func_return )
        return null ;
      return l_return ;
    }
  }

  /// <summary>
  /// Column description for one entity property, built once by create_from_property from
  /// reflection.
  /// </summary>
  public class Property_info
  {
    public PropertyInfo                       m_property ;
    public string                             m_db_field_name ;
    public Type                               m_enum_property ;
    /// <summary>
    /// Keys are enum names after gen_odbc_enum_name; values are the members' numbers from
    /// Column_manager.get_enum_value.
    /// </summary>
    public Dictionary<string , long>          m_enum_values_map ;
    public object                             m_default_value ;
    /// <summary>
    /// Taken from KeyAttribute.Order; an order of 0 also marks the column as auto-increment.
    /// </summary>
    public int                                m_primary_key_order ;
    public bool                               m_is_primary_key_column ;
    public bool                               m_is_auto_increment_column ;           
    // This column refers to an enum collection (C# FlagsAttribute): An integer where each bit is an enum value. Render as "OR" of strings
    public bool                               m_enum_is_flags ;
    public bool                               m_is_required ;
    public bool                               m_is_date_only ;
    public bool                               m_is_password_field ;
    public bool                               m_bool_is_enum ;

    public static Property_info create_from_property( PropertyInfo p_property )
    {
      Property_info l_return = new Property_info() ;
      l_return.m_property = p_property ;
      l_return.m_db_field_name = l_return.m_property.Name ;
      // A property named m_user_id maps to column user_id; a name without the prefix is kept
      // whole.
      if ( l_return.m_db_field_name.StartsWith("m_") )
        l_return.m_db_field_name = l_return.m_db_field_name.Substring(2) ;

      Type l_property_type = l_return.m_property.PropertyType ;

      // A plain enum and a Nullable of an enum both store the enum type itself, so later code
      // never sees the Nullable wrapper.
      if ( l_property_type.BaseType == typeof(Enum) )
        l_return.m_enum_property = l_property_type ;
      if ( l_property_type.IsGenericType && l_property_type.GetGenericTypeDefinition() == typeof(Nullable<>) && l_property_type.GetGenericArguments()[0].BaseType == typeof(Enum) )
        l_return.m_enum_property = l_property_type.GetGenericArguments()[0] ;

      if ( l_return.m_enum_property != null )
      {
        l_return.m_enum_values_map = new Dictionary<string,long>() ;
        string[] l_enum_names = l_return.m_enum_property.GetEnumNames() ;
        Array l_enum_values = l_return.m_enum_property.GetEnumValues() ;
        TypeCode l_type_code = Type.GetTypeCode( l_return.m_enum_property ) ;
        for ( int i = 0 ; i < l_enum_names.Length ; i++ )
        {
          string l_name_mapped = Column_manager.gen_odbc_enum_name( l_enum_names[i] ) ;
          // Indexer assignment means two names that map to the same string do not throw; the later
          // member overwrites the earlier one.
          l_return.m_enum_values_map[l_name_mapped] = Column_manager.get_enum_value( l_enum_values , i , l_type_code ) ;
        }
        l_return.m_enum_is_flags = false ;
        // Only attributes declared on the enum type itself are read, and FlagsAttribute there
        // marks the column as a bit combination.
        foreach ( object l_a in l_return.m_enum_property.GetCustomAttributes(false) )
        {
          FlagsAttribute l_flags_attribute = l_a as FlagsAttribute ;
          if ( l_flags_attribute != null )
            l_return.m_enum_is_flags = true ;
        }
      }

      // Each attribute is tested independently, so one property can be both a key and required, or
      // carry a default and be date-only.
      foreach ( object l_a in l_return.m_property.GetCustomAttributes(false) )
      {
        RequiredAttribute     l_required_attribute = l_a as RequiredAttribute ;
        if ( l_required_attribute != null )
          l_return.m_is_required = true ;

        DefaultValueAttribute l_default_attribute = l_a as DefaultValueAttribute ;
        if ( l_default_attribute != null )
          l_return.m_default_value = l_default_attribute.Value ;

        KeyAttribute          l_key_attribute = l_a as KeyAttribute ;
        if ( l_key_attribute != null )
        {
          l_return.m_is_primary_key_column = true ;
          l_return.m_primary_key_order = l_key_attribute.Order ;
          // Order 0 forces auto-increment whatever AutoIncrement says; Order 2 with AutoIncrement
          // false gives a plain second key column.
          if ( l_return.m_primary_key_order == 0 )
            l_return.m_is_auto_increment_column = true ;
          else
            l_return.m_is_auto_increment_column = l_key_attribute.AutoIncrement ;
        }

        DateAttribute         l_date_attribute = l_a as DateAttribute ;
        if ( l_date_attribute != null )
          l_return.m_is_date_only = true ;

        PasswordAttribute     l_password_attribute = l_a as PasswordAttribute ;
        if ( l_password_attribute != null )
          l_return.m_is_password_field = true ;

        BoolIsEnumAttribute   l_bool_is_enum_attribute = l_a as BoolIsEnumAttribute ;
        if ( l_bool_is_enum_attribute != null )
          l_return.m_bool_is_enum = true ;
      }
      return l_return ;
    }
    public void set_enum_value<T>( T p_object , string p_value_from_db ) where T : class , new()
    {
      // Delegates to the static Dorvotro_db_set<T>.set_enum_value and passes this column's
      // metadata along with the raw database string.
      Dorvotro_db_set<T>.set_enum_value( p_object , this , p_value_from_db ) ;
    }
  }
}
