namespace Dorvotro.Certification {

/// <summary>
/// The kinds of print object; stored in the Kind enum column as 'printer', 'paper' and 'ink'.
/// </summary>
public enum Db_kind {
  k_printer ,
  k_paper ,
  k_ink
}
}
