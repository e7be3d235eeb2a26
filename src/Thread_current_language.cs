/// <summary>
/// Gives each thread its own holder, created on first access through the static ThreadLocal, whose
/// language string starts null until set.
/// </summary>
class Thread_current_language
{
	public string m_current_language;
	
	public Thread_current_language ()
	{
		m_current_language = null;
	}
	
	public static Thread_current_language create_object()
	{
		return new Thread_current_language();
	}
	
	public static System.Threading.ThreadLocal<Thread_current_language> s_pThreadLocal
		= new System.Threading.ThreadLocal<Thread_current_language>(create_object);
}
