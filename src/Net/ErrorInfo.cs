using System;

namespace RALRETRA.Connector.Net
{
	/// <summary>
	/// Classe di appoggio utilizzata per riportare le informazioni loggate
	/// applicando il DapiException.
	/// </summary>
	public class ErrorInfo
	{
		/// <summary>
		/// Costante che rappresenta il livello più alto di errore generato da una eccezione.
		/// </summary>
		public const int FATAL   = 0;
		/// <summary>
		/// Costante che rappresenta un errore di livello medio-alto generato da
		/// una eccezione.
		/// </summary>
		public const int ERROR   = 1;
		/// <summary>
		/// Costante che rappresenta un errore di livello medio-basso generato da
		/// una eccezione.
		/// </summary>
		public const int WARNING = 2;
		/// <summary>
		/// Costante che rappresenta un errore di livello basso generato da
		/// una eccezione, ad esempio il log di un invocazione.
		/// </summary>
		public const int INFO    = 3;
		/// <summary>
		/// Costante che rappresenta un errore di livello basso generato da
		/// una eccezione, ad esempio il log del tempo di una invocazione.
		/// </summary>
		public const int PERF    = 4;
		/// <summary>
		/// Costante che rappresenta il livello di log per il livello Debug.
		/// </summary>
		public const int DEBUG   = 5;
		/// <summary>
		/// Costante che rappresenta il livello di log per il livello UDebug.
		/// </summary>
		public const int UDEBUG  = 6;

		/// <summary>
		/// Array dei nomi dei livelli di criticità.
		/// </summary>
		private static readonly String[] sevStrings = new String[]{"FATAL","ERROR","WARNING","INFO","PERF","DEBUG","UDEBUG"};

		/// <summary>
		/// Codice di identificazione del messaggio di errore.
		/// </summary>
		private String  msgID;
		/// <summary>
		/// Ordinale di identificazione del livello di criticità dell'
		/// errore.
		/// </summary>
		private Int32   severity;
		/// <summary>
		/// Stringa relativa all'ordinale del livello di criticità dell'errore.
		/// </summary>
		private String  severityString;
		/// <summary>
		/// Stringa del testo dell'errore.
		/// </summary>
		private String  message;

		/// <summary>
		/// Esporta il valore del campo.
		/// </summary>
		public String MsgID
		{
			get { return this.msgID; }
		}

		/// <summary>
		/// Esporta il valore del campo.
		/// </summary>
		public Int32 Severity
		{
			// Lower value means higher criticality: FATAL is 0 and UDEBUG is 6, so "at least as
			// severe as WARNING" is severity <= 2.
			get { return this.severity; }
		}

		/// <summary>
		/// Esporta il valore del campo.
		/// </summary>
		public String SeverityString
		{
			get { return this.severityString; }
		}

		/// <summary>
		/// Esporta il valore del campo.
		/// </summary>
		public String Message
		{
			get { return this.message; }
		}

		/// <summary>
		/// Campo non pubblico.
		/// </summary>
		internal ErrorInfo cause;

		/// <summary>
		/// Esporta il valore del campo.
		/// </summary>
		public ErrorInfo Cause
		{
			get { return this.cause; }
		}

		/// <summary>
		/// Costruttore di default.
		/// </summary>
		/// <param name="msgID"></param>
		/// <param name="severity"></param>
		/// <param name="severityString"></param>
		/// <param name="message"></param>
		/// <param name="cause"></param>
		public ErrorInfo(String msgID, Int32 severity, String severityString, String message, ErrorInfo cause)
		{
			// Values are stored as given. severityString is not derived from severity here, so the
			// caller keeps the two in step.
			this.msgID = msgID;
			this.severity = severity;
			this.severityString = severityString;
			this.message = message;

			// Cause links to the ErrorInfo behind this one, forming a chain that ends at null.
			// Because the field is internal, code in this assembly can also attach it after
			// construction.
			this.cause = cause;
		}
	}
}
