/*
 * Runs the Dorvotro database layer against a live database named by DORVOTRO_ODBC. The tests cover
 * insert, find, update, replace and delete on realm rows, password and enum columns on a TAccount
 * table, raw SQL helpers and an unreachable server. xUnit builds a fresh class instance for each
 * test, so each test gets its own GUID supplier name. Rows are tagged with that name, which lets
 * mine() see only the current test's rows. Parallelization is off because all tests share the
 * database. Enum text helpers and Dz_image_info JSON reading are also checked.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using CTuner.net;
using Dorvotro.Certification;
using Dorvotro.DB_interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Back_end.Tests
{
  /// <summary>
  /// The CREATE TABLE in the account test gives the columns ID, Name, Secret, Visits and Flags for
  /// these properties.
  /// </summary>
  [Table("TAccount")]
  public class Account
  {
    [Key] public int m_ID { get ; set ; }
    public string m_Name { get ; set ; }
    /// <summary>
    /// Insert stores a hash of this value, and plain reads leave it null.
    /// </summary>
    [Password] public string m_Secret { get ; set ; }
    /// <summary>
    /// Stored in an INT column; the account test reads it back as 3u.
    /// </summary>
    public uint m_Visits { get ; set ; }
    /// <summary>
    /// The account test leaves m_Flags at k_none and reads back k_b.
    /// </summary>
    [DefaultValue(Test_flags.k_b)] public Test_flags m_Flags { get ; set ; }
  }

  [Flags]
  public enum Test_flags { k_none = 0 , k_a = 1 , k_b = 2 , k_c = 4 , k_bc = 6 }

  /// <summary>
  /// A value beyond the int range, for get_enum_value_to_long.
  /// </summary>
  public enum Test_long_enum : long { k_big = 1L << 40 }

  public class Test_context : Dorvotro_db_context
  {
    public Dorvotro_db_set<NDLG_CPPrintObjectRealm> m_realms { get ; set ; }
    public Dorvotro_db_set<Account> m_accounts { get ; set ; }
    public Test_context( string p_odbc ) : base( null , p_odbc ) { }
    /// <summary>
    /// The environment variable gives the connection string; the other constructor lets a test pass
    /// its own.
    /// </summary>
    public Test_context() : this( Environment.GetEnvironmentVariable("DORVOTRO_ODBC") ) { }
  }

  public class Library_tests
  {
    readonly Test_context m_db = new Test_context() ;
    /// <summary>
    /// Format "N" is 32 hex digits without hyphens, unique per test instance, so WHERE clauses on
    /// it match only this test's rows.
    /// </summary>
    readonly string m_supplier = Guid.NewGuid().ToString("N") ;

    /// <summary>
    /// Rows are not global and have no rule unless asked.
    /// </summary>
    NDLG_CPPrintObjectRealm make_realm( Db_kind p_kind , string p_name , bool p_global = false , string p_rule = null )
    {
      return new NDLG_CPPrintObjectRealm { m_Kind = p_kind , m_Name = p_name , m_ProofSupplierName = m_supplier , m_IsGlobal = p_global , m_RuleParameter = p_rule } ;
    }

    /// <summary>
    /// Fails the test with the error text as message, and returns the same object, whose m_ID
    /// insert_record has set.
    /// </summary>
    NDLG_CPPrintObjectRealm insert( NDLG_CPPrintObjectRealm p_realm )
    {
      Assert.True( m_db.m_realms.insert_record( p_realm , out string l_error ) , l_error ) ;
      return p_realm ;
    }

    List<NDLG_CPPrintObjectRealm> mine()
    {
      // Ordered by ID, so rows appear in the order this test inserted them.
      return m_db.m_realms.find_list( "WHERE ProofSupplierName = '" + m_supplier + "' ORDER BY ID" ) ;
    }

    /// <summary>
    /// MAX(ID) is taken as the new row's ID, which holds while nothing else inserts into the table
    /// in between.
    /// </summary>
    int new_row( string p_table )
    {
      Assert.True( m_db.simple_non_query( "INSERT " + p_table + " () VALUES ()" ) ) ;
      return m_db.query_to_int_list( "SELECT MAX(ID) FROM " + p_table , out _ )[0] ;
    }

    [Fact]
    public void Context_fills_its_db_sets()
    {
      Assert.NotNull( m_db.m_realms ) ;
      Assert.NotNull( m_db.m_accounts ) ;
    }

    [Fact]
    public void Insert_record_and_find_id_read_every_column()
    {
      // The realm's DealerID needs an existing TDealer row.
      int l_dealer = new_row( "TDealer" ) ;
      // Single and double quotes and a backslash must survive the round trip unchanged.
      NDLG_CPPrintObjectRealm l_realm = make_realm( Db_kind.k_ink , "O'Neil \"x\" \\ y" , true , "rule" ) ;
      l_realm.m_DealerID = l_dealer ;
      // The overload with 5 sets both CreateUserID and ModifyUserID, as asserted below.
      Assert.True( m_db.m_realms.insert_record( l_realm , 5 , out string l_error ) , l_error ) ;
      Assert.NotEqual( 0 , l_realm.m_ID ) ;

      NDLG_CPPrintObjectRealm l_read = m_db.m_realms.find_id( l_realm.m_ID ) ;
      Assert.Equal( Db_kind.k_ink , l_read.m_Kind ) ;
      Assert.Equal( "O'Neil \"x\" \\ y" , l_read.m_Name ) ;
      Assert.Equal( m_supplier , l_read.m_ProofSupplierName ) ;
      Assert.Equal( "rule" , l_read.m_RuleParameter ) ;
      Assert.True( l_read.m_IsGlobal ) ;
      Assert.Equal( l_dealer , l_read.m_DealerID ) ;
      Assert.Null( l_read.m_UserGroupID ) ;
      Assert.Null( l_read.m_UserID ) ;
      Assert.Equal( 5 , l_read.m_CreateUserID ) ;
      Assert.Equal( 5 , l_read.m_ModifyUserID ) ;
      Assert.InRange( l_read.m_CreateTime , DateTime.Now.AddMinutes(-1) , DateTime.Now.AddMinutes(1) ) ;
      Assert.InRange( l_read.m_ModifyTime , DateTime.Now.AddMinutes(-1) , DateTime.Now.AddMinutes(1) ) ;

      // Inserting without a user ID leaves both user IDs null.
      NDLG_CPPrintObjectRealm l_plain = m_db.m_realms.find_id( insert( make_realm( Db_kind.k_printer , "plain" ) ).m_ID ) ;
      Assert.Equal( Db_kind.k_printer , l_plain.m_Kind ) ;
      Assert.False( l_plain.m_IsGlobal ) ;
      Assert.Null( l_plain.m_CreateUserID ) ;
      Assert.Null( l_plain.m_ModifyUserID ) ;
      Assert.Null( l_plain.m_RuleParameter ) ;
      // An ID with no row gives null, not an error.
      Assert.Null( m_db.m_realms.find_id( -1 ) ) ;
    }

    [Fact]
    public void Find_list_and_find_single_take_a_where_clause()
    {
      insert( make_realm( Db_kind.k_paper , "one" ) ) ;
      insert( make_realm( Db_kind.k_ink , "two" ) ) ;
      Assert.Equal( new[] { "one" , "two" } , mine().ConvertAll( r => r.m_Name ) ) ;

      string l_error ;
      // find_single returns the matching row, or null when none matches.
      Assert.Equal( Db_kind.k_ink , m_db.m_realms.find_single( "WHERE ProofSupplierName = '" + m_supplier + "' AND Name = 'two'" , out l_error ).m_Kind ) ;
      Assert.Null( m_db.m_realms.find_single( "WHERE ProofSupplierName = '" + m_supplier + "' AND Name = 'three'" , out l_error ) ) ;
      // An unknown column makes find_list_ex return null, with the server's message naming the
      // column.
      Assert.Null( m_db.m_realms.find_list_ex( "WHERE NoSuchColumn = 1" , Read_option.k_read_option_none , out l_error ) ) ;
      Assert.Contains( "NoSuchColumn" , l_error ) ;
    }

    [Fact]
    public void Insert_hashes_the_password_and_writes_the_flags_default_and_find_converts_an_int_to_uint()
    {
      // VARCHAR(41) holds the password hash, and Flags is a SET column.
      Assert.True( m_db.simple_non_query( "CREATE TABLE IF NOT EXISTS TAccount (ID INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(40), Secret VARCHAR(41), Visits INT, Flags SET('a','b','c','bc') NOT NULL)" ) ) ;
      Assert.True( m_db.m_accounts.insert_record( new Account { m_Name = m_supplier , m_Secret = "pw" , m_Visits = 3 } , out string l_error ) , l_error ) ;
      // Matches only if insert stored PASSWORD('pw') rather than the plain text.
      string l_where = "WHERE Name = '" + m_supplier + "' AND Secret = PASSWORD('pw')" ;
      Account l_read = m_db.m_accounts.find_list( l_where )[0] ;
      Assert.Null( l_read.m_Secret ) ;
      Assert.Equal( 3u , l_read.m_Visits ) ;
      Assert.Equal( Test_flags.k_b , l_read.m_Flags ) ;
      // With k_read_password_hashes, the stored hash comes back instead of null.
      Assert.StartsWith( "*" , m_db.m_accounts.find_list_ex( l_where , Read_option.k_read_password_hashes , out l_error )[0].m_Secret ) ;
    }

    [Fact]
    public void Add_insert_ignore_and_replace_meet_an_existing_row()
    {
      // The row that the three calls below meet on the realm's unique key.
      int l_id = insert( make_realm( Db_kind.k_paper , "dup" , true , "a" ) ).m_ID ;
      string l_error ;

      // add_record meets the existing row and updates only the named column, so ID l_id now has
      // rule b.
      Assert.True( m_db.m_realms.add_record( make_realm( Db_kind.k_paper , "dup" , true , "b" ) , "RuleParameter" , out l_error ) , l_error ) ;
      Assert.Equal( "b" , m_db.m_realms.find_id( l_id ).m_RuleParameter ) ;

      // insert_ignore_record leaves the existing row as it was.
      Assert.True( m_db.m_realms.insert_ignore_record( make_realm( Db_kind.k_paper , "dup" , true , "c" ) , out l_error ) , l_error ) ;
      Assert.Equal( "b" , m_db.m_realms.find_id( l_id ).m_RuleParameter ) ;

      NDLG_CPPrintObjectRealm l_replacement = make_realm( Db_kind.k_paper , "dup" , true , "d" ) ;
      // replace_record swaps the row for a new one, which gets a new ID; only one row remains.
      Assert.True( m_db.m_realms.replace_record( l_replacement , out l_error ) , l_error ) ;
      Assert.NotEqual( l_id , l_replacement.m_ID ) ;
      List<NDLG_CPPrintObjectRealm> l_rows = mine() ;
      Assert.Single( l_rows ) ;
      Assert.Equal( "d" , l_rows[0].m_RuleParameter ) ;
      Assert.Equal( l_replacement.m_ID , l_rows[0].m_ID ) ;

      l_rows[0].m_Name = "renamed" ;
      // Replacing with the row's own ID changes the name and keeps that ID.
      Assert.True( m_db.m_realms.replace_record( l_rows[0] , out l_error ) , l_error ) ;
      Assert.Equal( new[] { "renamed" } , mine().ConvertAll( r => r.m_Name ) ) ;
      Assert.Equal( l_replacement.m_ID , mine()[0].m_ID ) ;
    }

    [Fact]
    public void Update_record_and_update_by_sql_change_the_row()
    {
      NDLG_CPPrintObjectRealm l_realm = insert( make_realm( Db_kind.k_printer , "upd" ) ) ;
      l_realm.m_RuleParameter = "new" ;
      l_realm.m_IsGlobal = true ;
      // The overload with 9 sets ModifyUserID only; CreateUserID stays null.
      Assert.True( m_db.m_realms.update_record( l_realm , 9 , out string l_error ) , l_error ) ;
      NDLG_CPPrintObjectRealm l_read = m_db.m_realms.find_id( l_realm.m_ID ) ;
      Assert.Equal( "new" , l_read.m_RuleParameter ) ;
      Assert.True( l_read.m_IsGlobal ) ;
      Assert.Equal( 9 , l_read.m_ModifyUserID ) ;
      Assert.Null( l_read.m_CreateUserID ) ;

      // update_by_sql takes the text after SET and returns the affected row count.
      Assert.Equal( 1 , m_db.m_realms.update_by_sql( "RuleParameter = 'sql' WHERE ID = " + l_realm.m_ID ) ) ;
      Assert.Equal( "sql" , m_db.m_realms.find_id( l_realm.m_ID ).m_RuleParameter ) ;
    }

    [Fact]
    public void Delete_record_list_and_where_remove_rows()
    {
      NDLG_CPPrintObjectRealm l_first = insert( make_realm( Db_kind.k_printer , "d1" ) ) ;
      insert( make_realm( Db_kind.k_printer , "d2" ) ) ;
      insert( make_realm( Db_kind.k_printer , "d3" ) ) ;
      insert( make_realm( Db_kind.k_printer , "d4" ) ) ;

      Assert.True( m_db.m_realms.delete_record( l_first ) ) ;
      Assert.Null( m_db.m_realms.find_id( l_first.m_ID ) ) ;
      Assert.Equal( 3 , mine().Count ) ;

      // Deletes the first two of the three remaining rows, leaving d4.
      Assert.True( m_db.m_realms.delete_record_list( mine().GetRange( 0 , 2 ) ) ) ;
      Assert.Equal( new[] { "d4" } , mine().ConvertAll( r => r.m_Name ) ) ;

      Assert.True( m_db.m_realms.delete_record_with_where( "WHERE ProofSupplierName = '" + m_supplier + "'" ) ) ;
      Assert.Empty( mine() ) ;
    }

    [Fact]
    public void Simple_non_query_and_query_to_int_list()
    {
      int l_a = insert( make_realm( Db_kind.k_paper , "q1" ) ).m_ID ;
      int l_b = insert( make_realm( Db_kind.k_paper , "q2" ) ).m_ID ;
      int l_rows ;
      // The values bind to the two "?" markers in order; l_rows gets the two rows changed.
      Assert.True( m_db.simple_non_query( "UPDATE TCPPrintObjectRealm SET RuleParameter = ? WHERE ProofSupplierName = ?" , out l_rows , "v" , m_supplier ) ) ;
      Assert.Equal( 2 , l_rows ) ;
      Assert.Equal( "v" , mine()[1].m_RuleParameter ) ;
      // An unknown table makes simple_non_query return false.
      Assert.False( m_db.simple_non_query( "UPDATE NoSuchTable SET x = 1" , out l_rows ) ) ;

      string l_error ;
      string l_where = " FROM TCPPrintObjectRealm WHERE ProofSupplierName = '" + m_supplier + "'" ;
      Assert.Equal( new List<int> { l_a , l_b } , m_db.query_to_int_list( "SELECT ID" + l_where + " ORDER BY ID" , out l_error ) ) ;
      // COUNT(*) yields a type other than int, so query_to_int_list returns null and sets this
      // message.
      Assert.Null( m_db.query_to_int_list( "SELECT COUNT(*)" + l_where , out l_error ) ) ;
      Assert.Equal( "Query does not produce int." , l_error ) ;
    }

    [Fact]
    public void An_unreachable_database_gives_error_text()
    {
      // Nothing is expected to answer on port 1, so every call fails to connect.
      Test_context l_db = new Test_context( "Driver={MariaDB Unicode};Server=127.0.0.1;Port=1;Database=none;User=none;Password=none;" ) ;
      Assert.Null( l_db.m_realms.find_id( 1 , out string l_error ) ) ;
      Assert.False( string.IsNullOrEmpty( l_error ) ) ;
      Assert.False( l_db.simple_non_query( "SELECT 1" ) ) ;
    }

    [Fact]
    public void Enum_texts_and_values()
    {
      Assert.Equal( "a,c" , Dorvotro_db_context.enum_flags_to_string( Test_flags.k_a | Test_flags.k_c ) ) ;
      Assert.Equal( "" , Dorvotro_db_context.enum_flags_to_string( Test_flags.k_none ) ) ;
      Assert.Equal( "bc" , Dorvotro_db_context.enum_to_string( Test_flags.k_bc ) ) ;
      // 8 matches no member, so the text is empty.
      Assert.Equal( "" , Dorvotro_db_context.enum_to_string( (Test_flags) 8 ) ) ;
      Assert.Null( Dorvotro_db_context.enum_to_string( (Test_flags?) null ) ) ;
      // A null nullable enum and a plain int both give null.
      Assert.Null( Dorvotro_db_context.enum_to_string( 3 ) ) ;
      Assert.Equal( 5L , Dorvotro_db_context.get_enum_value_to_long( typeof(Test_flags) , Test_flags.k_a | Test_flags.k_c ) ) ;
      // A nullable enum type is accepted, and 1 << 40 is kept whole in the long.
      Assert.Equal( 1L << 40 , Dorvotro_db_context.get_enum_value_to_long( typeof(Test_long_enum?) , Test_long_enum.k_big ) ) ;
    }

    [Fact]
    public void Realm_scopes_hold_one_global_row_and_follow_their_dealer()
    {
      insert( make_realm( Db_kind.k_ink , "scope" , true ) ) ;
      // A second global row of the same kind and name is refused; a different kind or a non-global
      // row below goes in.
      Assert.False( m_db.m_realms.insert_record( make_realm( Db_kind.k_ink , "scope" , true ) , out string l_error ) ) ;
      Assert.Contains( "Duplicate" , l_error ) ;
      insert( make_realm( Db_kind.k_paper , "scope" , true ) ) ;
      insert( make_realm( Db_kind.k_ink , "scope" ) ) ;
      insert( make_realm( Db_kind.k_ink , "scope" ) ) ;
      Assert.Equal( 4 , mine().Count ) ;

      int l_dealer = new_row( "TDealer" ) ;
      NDLG_CPPrintObjectRealm l_dealer_realm = make_realm( Db_kind.k_ink , "dealer" ) ;
      l_dealer_realm.m_DealerID = l_dealer ;
      insert( l_dealer_realm ) ;
      // Deleting the dealer cascades to its realm row, so find_id then finds nothing.
      Assert.True( m_db.simple_non_query( "DELETE FROM TDealer WHERE ID = ?" , l_dealer ) ) ;
      Assert.Null( m_db.m_realms.find_id( l_dealer_realm.m_ID ) ) ;
    }

    [Fact]
    public void Dz_image_info_reads_its_separations_from_json()
    {
      // JSON keys match the field names; the separations leave out some CMYK fields.
      Dz_image_info l_info = new JavaScriptSerializer().Deserialize<Dz_image_info>(
        "{\"m_dz_image_folder\":\"tiles\",\"m_width\":800,\"m_height\":600,\"m_tile_size\":256,\"m_overlap\":1," +
        "\"m_separations\":[{\"m_name\":\"Cyan\",\"m_cmyk_c\":1.0},{\"m_name\":\"Spot\",\"m_cmyk_m\":0.5,\"m_cmyk_k\":0.25}]}" ) ;
      Assert.Equal( "tiles" , l_info.m_dz_image_folder ) ;
      Assert.Equal( 800 , l_info.m_width ) ;
      Assert.Equal( 256 , l_info.m_tile_size ) ;
      Assert.Equal( 2 , l_info.m_separations.Count ) ;
      Assert.Equal( "Spot" , l_info.m_separations[1].m_name ) ;
      Assert.Equal( 0.25f , l_info.m_separations[1].m_cmyk_k ) ;
    }
  }
}
