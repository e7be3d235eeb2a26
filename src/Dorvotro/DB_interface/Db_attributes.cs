/*
 * Declares the attributes that map a class and its properties to a table and its columns. It also
 * declares the two enums they rely on: Fk_constraint for foreign-key actions and the Read_option
 * flags for reads.
 */
using System;

namespace Dorvotro.DB_interface
{
  /// <summary>
  /// Attributes that a table class carries; Column_manager and Property_info read them.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class TableAttribute : Attribute
  {
    public string Name { get ; private set ; }
    public TableAttribute( string p_name ) { Name = p_name ; }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class KeyAttribute : Attribute
  {
    public int  Order { get ; set ; }
    public bool AutoIncrement { get ; set ; }
  }

  /// <summary>
  /// AllowMultiple lets one property join several indexes; attributes with the same name form one
  /// index, with columns ordered by m_order.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
  public class IndexAttribute : Attribute
  {
    public string m_name ;
    public int    m_order ;
    /// <summary>
    /// Set as a named argument; one true attribute makes the whole index unique.
    /// </summary>
    public bool   is_unique ;
    public IndexAttribute( string p_name , int p_order ) { m_name = p_name ; m_order = p_order ; }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class StringLengthAttribute : Attribute
  {
    public int Length { get ; private set ; }
    public StringLengthAttribute( int p_length ) { Length = p_length ; }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class DefaultValueAttribute : Attribute
  {
    public object Value { get ; private set ; }
    public DefaultValueAttribute( object p_value ) { Value = p_value ; }
  }

  public enum Fk_constraint
  {
    /// <summary>
    /// The only member, so a foreign key's delete and update actions can both only be cascade.
    /// </summary>
    k_cascade
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class ForeignKeyAttribute : Attribute
  {
    public string         m_name ;
    public Fk_constraint  m_on_delete ;
    public Fk_constraint  m_on_update ;
    /// <summary>
    /// The referenced table and column are set as named arguments, not through the constructor.
    /// </summary>
    public string         table ;
    public string         column ;
    public ForeignKeyAttribute( string p_name , Fk_constraint p_on_delete , Fk_constraint p_on_update )
    {
      m_name = p_name ;
      m_on_delete = p_on_delete ;
      m_on_update = p_on_update ;
    }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class RequiredAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Property)]
  public class TimestampAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Property)]
  public class BoolIsEnumAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Property)]
  public class DateAttribute : Attribute { }

  [AttributeUsage(AttributeTargets.Property)]
  public class PasswordAttribute : Attribute { }

  [Flags]
  public enum Read_option
  {
    k_read_option_none      = 0 ,
    /// <summary>
    /// Makes find_list_ex read Password columns, which plain reads leave null.
    /// </summary>
    k_read_password_hashes  = 1 << 0
  }
}
