/*
 * Holds one row of the TCPPrintObjectRealm table as a plain record. Each private field backs a
 * property whose attributes tell the database layer about the key, indexes, string lengths,
 * defaults and foreign keys. The four PONameXxx indexes share one column order: a scope column
 * (global flag, dealer, user group or user) first, then Kind, Name and ProofSupplierName. The
 * class holds no logic of its own.
 */
using System;

namespace Dorvotro.Certification {

[Dorvotro.DB_interface.Table("TCPPrintObjectRealm")]
public class NDLG_CPPrintObjectRealm {

int     id; // ID
/// <summary>
/// Second column of every PONameXxx index, and third column of the Name index, which orders Name,
/// ProofSupplierName, Kind.
/// </summary>
Db_kind kind;
/// <summary>
/// Required and at most 120 characters. It is the third column in each scope index and the leading
/// column of the Name index.
/// </summary>
string  name;
/// <summary>
/// Required and at most 80 characters. It is the last column of every index that uses it.
/// </summary>
string  proofSupplierName;
/// <summary>
/// Limited to 255 characters, but not indexed and not marked Required.
/// </summary>
string  ruleParameter;
/// <summary>
/// The column defaults to CURRENT_TIMESTAMP, while createTime below carries the Timestamp attribute
/// instead.
/// </summary>
DateTime      modifyTime;
Nullable<int> modifyUserID;
DateTime      createTime;
Nullable<int> createUserID;
/// <summary>
/// Marked BoolIsEnum, and leads the PONameGbl index with is_unique set on that first column.
/// </summary>
bool          isGlobal;
/// <summary>
/// Leads PONameDlr and is a foreign key to TDealer.ID, with k_cascade given for both constraint
/// actions.
/// </summary>
Nullable<int> dealerID;
/// <summary>
/// Leads PONameGrp but, unlike the dealer and user IDs, carries no ForeignKey attribute.
/// </summary>
Nullable<int> userGroupID;
/// <summary>
/// Leads PONameUsr and is a foreign key to TUser.ID, again with k_cascade for both constraint
/// actions.
/// </summary>
Nullable<int> userID;

//---------------------------------
[Dorvotro.DB_interface.Key]
public int m_ID {get {return this.id;} set {this.id = value;}}

//---------------------------------
[Dorvotro.DB_interface.Index("PONameDlr", 2)]
[Dorvotro.DB_interface.Index("PONameGrp", 2)]
[Dorvotro.DB_interface.Index("PONameUsr", 2)]
[Dorvotro.DB_interface.Index("Name", 3)]
[Dorvotro.DB_interface.Index("PONameGbl", 2)]
public Db_kind m_Kind {get {return this.kind;} set {this.kind = value;}}

//---------------------------------
[Dorvotro.DB_interface.Index("PONameDlr", 3)]
[Dorvotro.DB_interface.Index("PONameGbl", 3)]
[Dorvotro.DB_interface.StringLength(120), Dorvotro.DB_interface.Index("Name", 1), Dorvotro.DB_interface.Required]
[Dorvotro.DB_interface.Index("PONameGrp", 3)]
[Dorvotro.DB_interface.Index("PONameUsr", 3)]
public string m_Name {get {return this.name;} set {this.name = value;}}

//---------------------------------
[Dorvotro.DB_interface.Index("PONameGbl", 4)]
[Dorvotro.DB_interface.Index("PONameGrp", 4)]
[Dorvotro.DB_interface.Index("PONameUsr", 4)]
[Dorvotro.DB_interface.Required]
[Dorvotro.DB_interface.StringLength(80), Dorvotro.DB_interface.Index("Name", 2)]
[Dorvotro.DB_interface.Index("PONameDlr", 4)]
public string m_ProofSupplierName {get {return this.proofSupplierName;} set {this.proofSupplierName = value;}}

//---------------------------------
[Dorvotro.DB_interface.StringLength(255)]
public string m_RuleParameter {get {return this.ruleParameter;} set {this.ruleParameter = value;}}

//---------------------------------
[Dorvotro.DB_interface.DefaultValue("CURRENT_TIMESTAMP")]
public DateTime m_ModifyTime {get {return this.modifyTime;} set {this.modifyTime = value;}}

//---------------------------------
public Nullable<int> m_ModifyUserID {get {return this.modifyUserID;} set {this.modifyUserID = value;}}

//---------------------------------
[Dorvotro.DB_interface.Timestamp]
public DateTime m_CreateTime {get {return this.createTime;} set {this.createTime = value;}}

//---------------------------------
public Nullable<int> m_CreateUserID {get {return this.createUserID;} set {this.createUserID = value;}}

//---------------------------------
[Dorvotro.DB_interface.Index("PONameGbl", 1, is_unique = true)]
[Dorvotro.DB_interface.BoolIsEnum]
public bool m_IsGlobal {get {return this.isGlobal;} set {this.isGlobal = value;}}

//---------------------------------
[Dorvotro.DB_interface.Index("PONameDlr", 1, is_unique = true)]
[Dorvotro.DB_interface.ForeignKey("TCPPrintObjectRealmDealer1", Dorvotro.DB_interface.Fk_constraint.k_cascade, Dorvotro.DB_interface.Fk_constraint.k_cascade, table = "TDealer", column = "ID")]
public Nullable<int> m_DealerID {get {return this.dealerID;} set {this.dealerID = value;}}

//---------------------------------
[Dorvotro.DB_interface.Index("PONameGrp", 1, is_unique = true)]
public Nullable<int> m_UserGroupID {get {return this.userGroupID;} set {this.userGroupID = value;}}

//---------------------------------
[Dorvotro.DB_interface.Index("PONameUsr", 1, is_unique = true)]
[Dorvotro.DB_interface.ForeignKey("TCPPrintObjectRealmUser1", Dorvotro.DB_interface.Fk_constraint.k_cascade, Dorvotro.DB_interface.Fk_constraint.k_cascade, table = "TUser", column = "ID")]
public Nullable<int> m_UserID {get {return this.userID;} set {this.userID = value;}}

} // Dorvotro.Certification.NDLG_CPPrintObjectRealm
}
