/*
 * Keeps opened ODBC connections for reuse and runs SQL on them with positional parameters. A
 * caller takes a connection from get_persistent_connection and runs db_query_ex, db_nonquery_ex or
 * db_scalar_query on it. It hands the connection back through return_persistent_connection, which
 * pushes it onto the free stack for its string. Locking s_pool guards both dictionaries. Quote and
 * convert_bin_to_hex build literal text for SQL written by hand.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Text;

namespace Dorvotro.DB_interface
{
  /// <summary>
  /// Persistent ODBC connections, pooled per connection string, and the commands that run on them.
  /// Failures put the exception's message into the error text instead of throwing.
  /// </summary>
  public static class Odbc_intf
  {
    private static readonly Dictionary<string , Stack<OdbcConnection>> s_pool = new Dictionary<string , Stack<OdbcConnection>>() ;
    /// <summary>
    /// Holds the string of each connection opened here, so return_persistent_connection can find
    /// the connection's stack.
    /// </summary>
    private static readonly Dictionary<OdbcConnection , string>        s_connection_strings = new Dictionary<OdbcConnection , string>() ;

    public static OdbcConnection get_persistent_connection( string p_connection_string , out string p_error_msg )
    {
      p_error_msg = null ;
      lock ( s_pool )
      {
        Stack<OdbcConnection> l_free ;
        // Free connections are reused last in, first out; Open runs outside the lock so a slow
        // connect does not hold up other callers.
        if ( s_pool.TryGetValue( p_connection_string , out l_free ) && l_free.Count > 0 )
          return l_free.Pop() ;
      }
      OdbcConnection l_connection = new OdbcConnection( p_connection_string ) ;
      try
      {
        l_connection.Open() ;
      }
      catch ( Exception e )
      {
        p_error_msg = e.Message ;
        // A connection that fails to open is disposed and never registered.
        l_connection.Dispose() ;
        return null ;
      }
      lock ( s_pool )
        s_connection_strings[l_connection] = p_connection_string ;
      return l_connection ;
    }

    public static void return_persistent_connection( OdbcConnection p_connection )
    {
      lock ( s_pool )
      {
        // Throws KeyNotFoundException for a connection that get_persistent_connection did not
        // open.
        string l_connection_string = s_connection_strings[p_connection] ;
        Stack<OdbcConnection> l_free ;
        if ( ! s_pool.TryGetValue( l_connection_string , out l_free ) )
          s_pool[l_connection_string] = l_free = new Stack<OdbcConnection>() ;
        l_free.Push( p_connection ) ;
      }
    }

    private static OdbcCommand make_command( OdbcConnection p_connection , string p_sql , object[] p_values )
    {
      OdbcCommand l_command = new OdbcCommand( p_sql , p_connection ) ;
      if ( p_values != null )
        foreach ( object l_value in p_values )
          l_command.Parameters.AddWithValue( "?" , l_value ?? DBNull.Value ) ;
      return l_command ;
    }

    /// <summary>
    /// p_error_msg is written only on failure, so callers start it at null to tell the cases apart.
    /// </summary>
    public static OdbcDataReader db_query_ex( OdbcConnection p_connection , string p_sql , ref string p_error_msg , params object[] p_values )
    {
      try
      {
        // The open reader is handed to the caller, who is left to close it.
        return make_command( p_connection , p_sql , p_values ).ExecuteReader() ;
      }
      catch ( Exception e )
      {
        p_error_msg = e.Message ;
        return null ;
      }
    }

    public static int db_nonquery_ex( OdbcConnection p_connection , string p_sql , ref string p_error_msg , params object[] p_values )
    {
      try
      {
        using ( OdbcCommand l_command = make_command( p_connection , p_sql , p_values ) )
          return l_command.ExecuteNonQuery() ;
      }
      catch ( Exception e )
      {
        p_error_msg = e.Message ;
        // Zero also means no rows changed; only p_error_msg tells the two apart.
        return 0 ;
      }
    }

    public static object db_scalar_query( OdbcConnection p_connection , string p_sql , ref string p_error_msg )
    {
      try
      {
        using ( OdbcCommand l_command = make_command( p_connection , p_sql , null ) )
          return l_command.ExecuteScalar() ;
      }
      catch ( Exception e )
      {
        p_error_msg = e.Message ;
        // null also comes back when the query yields no row, so again p_error_msg decides.
        return null ;
      }
    }
  }

  public static class Lynx_odbc_intf_base
  {
    /// <summary>
    /// Escapes text for a double-quoted SQL literal: backslashes and both kinds of quote.
    /// </summary>
    public static string Quote( string p_text )
    {
      // Backslashes are doubled first, so those added before quotes are not doubled again: O'Neil
      // "x" becomes O\'Neil \"x\".
      return p_text.Replace( "\\" , "\\\\" ).Replace( "\"" , "\\\"" ).Replace( "'" , "\\'" ) ;
    }
  }

  public static class Basics
  {
    /// <summary>
    /// Two lower-case hex digits a byte, for an x'...' literal.
    /// </summary>
    public static string convert_bin_to_hex( byte[] p_bytes )
    {
      // Two characters per byte: {0x0A, 0xFF} gives "0aff", and an empty array gives an empty
      // string.
      StringBuilder l_hex = new StringBuilder( p_bytes.Length * 2 ) ;
      foreach ( byte l_byte in p_bytes )
        l_hex.Append( l_byte.ToString("x2") ) ;
      return l_hex.ToString() ;
    }
  }
}
