/*
 * Holds certificate-generation settings behind IMakeCertParameters: three strings (MakeCertPath,
 * CertSavePath, CertFileName), an int LimitTime and a bool Auditing. Each property reads or writes
 * its own backing field with no checks. Null or empty paths and a zero or negative LimitTime are
 * stored as given, so whatever reads these values must handle them.
 */
namespace CertificateGeneration
{
	using System.Runtime.CompilerServices;

	internal class CertParameters : ZENSANIA.Explorer.BLL.IMakeCertParameters
	{
		private string makeCertPath;

		private string certSavePath;

		private string certFileName;

		private int limitTime;

		private bool auditing;

		public string MakeCertPath
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{

				return makeCertPath;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				makeCertPath = value;
			}
		}

		public string CertSavePath
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{

				return certSavePath;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				certSavePath = value;
			}
		}

		public string CertFileName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{

				return certFileName;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				certFileName = value;
			}
		}

		public int LimitTime
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{

				return limitTime;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				limitTime = value;
			}
		}

		public bool Auditing
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return auditing;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				auditing = value;
			}
		}
	}
}
