/*
 * Defines a callback type that takes one message-id string and returns a string.
 */
namespace Dorvotro.Drawing {
	public delegate string Drwc_msgid_translator(string p_msgid_string);
}
