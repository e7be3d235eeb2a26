/*
 * Exercises the realm table end to end against the database named by the DORVOTRO_ODBC environment
 * variable. It inserts a global printer realm and a paper realm for user group 3 under one
 * timestamped name, and lists them. It then changes the paper rule, deletes the printer row and
 * lists again. Each step prints "ok" or its error text through report. If a first command-line
 * argument is given, it is read as a JSON Dz_image_info file, and its size and separations are
 * printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using CTuner.net;
using Dorvotro.Certification;
using Dorvotro.DB_interface;

namespace Realm_example
{
  /// <summary>
  /// A caller's context: the constructor of Dorvotro_db_context fills m_realms.
  /// </summary>
  public class Example_context : Dorvotro_db_context
  {
    public Dorvotro_db_set<NDLG_CPPrintObjectRealm> m_realms { get ; set ; }
    public Example_context( string p_odbc_connection_string ) : base( null , p_odbc_connection_string ) { }
  }

  public static class Program
  {
    /// <summary>
    /// Prints one line per step, "&lt;step&gt;: ok" or "&lt;step&gt;: failed: &lt;text&gt;"; the
    /// text is ignored when p_ok is true.
    /// </summary>
    static void report( string p_step , bool p_ok , string p_error_msg )
    {
      Console.WriteLine( p_step + ": " + ( p_ok ? "ok" : "failed: " + p_error_msg ) ) ;
    }

    static void list( Example_context p_db , string p_name )
    {
      string l_error_msg ;
      // find_list returns null on failure with the reason in l_error_msg, and then only the
      // failure line is printed.
      List<NDLG_CPPrintObjectRealm> l_realms = p_db.m_realms.find_list( "WHERE Name = '" + p_name + "' ORDER BY ID" , out l_error_msg ) ;
      report( "find_list" , l_realms != null , l_error_msg ) ;
      if ( l_realms == null )
        return ;
      foreach ( NDLG_CPPrintObjectRealm l_realm in l_realms )
        Console.WriteLine( "  ID " + l_realm.m_ID + ", " + Dorvotro_db_context.enum_to_string( l_realm.m_Kind ) + ", " + l_realm.m_Name
          + ( l_realm.m_IsGlobal ? ", global" : ", user group " + l_realm.m_UserGroupID ) + ", rule " + ( l_realm.m_RuleParameter ?? "(none)" ) ) ;
    }

    public static int Main( string[] p_args )
    {
      Example_context l_db = new Example_context( Environment.GetEnvironmentVariable("DORVOTRO_ODBC") ) ;
      string l_error_msg ;
      // Each run adds realms under its own name, so the unique indexes let it run again.
      string l_name = "Example " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") ;

      NDLG_CPPrintObjectRealm l_global = new NDLG_CPPrintObjectRealm { m_Kind = Db_kind.k_printer , m_Name = l_name , m_ProofSupplierName = "Example supplier" , m_IsGlobal = true , m_RuleParameter = "dE<2" } ;
      report( "insert_record (global printer)" , l_db.m_realms.insert_record( l_global , out l_error_msg ) , l_error_msg ) ;
      NDLG_CPPrintObjectRealm l_group = new NDLG_CPPrintObjectRealm { m_Kind = Db_kind.k_paper , m_Name = l_name , m_ProofSupplierName = "Example supplier" , m_UserGroupID = 3 } ;
      report( "insert_record (paper for user group 3)" , l_db.m_realms.insert_record( l_group , out l_error_msg ) , l_error_msg ) ;
      list( l_db , l_name ) ;

      // insert_record has already set l_group.m_ID, so update_record writes the new rule to that
      // same row.
      l_group.m_RuleParameter = "dE<3" ;
      report( "update_record (paper rule dE<3)" , l_db.m_realms.update_record( l_group , out l_error_msg ) , l_error_msg ) ;
      // delete_record gives back only a bool and no error text, so report gets a fixed message.
      report( "delete_record (global printer)" , l_db.m_realms.delete_record( l_global ) , "the row was not deleted" ) ;
      list( l_db , l_name ) ;

      if ( p_args.Length > 0 )
      {
        Dz_image_info l_info = new JavaScriptSerializer().Deserialize<Dz_image_info>( File.ReadAllText( p_args[0] ) ) ;
        Console.WriteLine( "Image " + l_info.m_dz_image_folder + ": " + l_info.m_width + "x" + l_info.m_height + ", tile size " + l_info.m_tile_size ) ;
        // m_separations stays null when the JSON has no such key, hence the check.
        if ( l_info.m_separations != null )
          foreach ( Image_separation l_separation in l_info.m_separations )
            Console.WriteLine( "  " + l_separation.m_name + ": C " + l_separation.m_cmyk_c + " M " + l_separation.m_cmyk_m + " Y " + l_separation.m_cmyk_y + " K " + l_separation.m_cmyk_k ) ;
      }
      // Returns 0 whatever the steps reported.
      return 0 ;
    }
  }
}
