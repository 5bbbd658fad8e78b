/*
 * Checks registration without a licence. A wrong key is refused and the library stays in demo
 * mode, and an unreadable token file counts as no licence. The security code is built from hashed
 * machine and key parts and reported to the update server.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LANTAVIA;
using Xunit;
using Environment = LANTAVIA.Environment;

namespace CadastralIndexLib.Tests
{
	public class RegistrationTests
	{
		static string Md5Hex(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
				return Utilities.ByteToHex(md5.ComputeHash(data));
		}

		[Fact]
		public void AWrongRegistrationKeyIsRefusedAndTheLibraryStaysInDemoMode()
		{
			Demo.Clean();
			SearchEngine engine = new SearchEngine();
			engine.UnRegisteredDetails = new RegistrationDetails(1234, "A Surveyor", "021 555 0100", "surveyor@example.org");

			Assert.Equal("A Surveyor", engine.UnRegisteredDetails.Name);
			Assert.False(engine.VerifyRegistrationKey("0123456789"));
			Assert.True(SearchEngine.IsDemo);
			Assert.False(SearchEngine.IsCorpLicence);
			Assert.False(engine.RegisteredDetails?.IsValid ?? false);
			Assert.False(File.Exists(Environment.SecurityFile));
		}

		[Fact]
		public void TheSecurityCodeIsMadeOfMachineKeyAndProcessorPartsAndReported()
		{
			Demo.Clean();
			SearchEngine engine = new SearchEngine();
			engine.UnRegisteredDetails = new RegistrationDetails(1234, "A Surveyor", "021 555 0100", "surveyor@example.org");

			string code = engine.GenerateSecurityCode();

			// Two hex digits come from the MD5 of the upper-cased machine name, six from the MD5
			// of the key, and two from the processor count. With 8 processors the 10-character
			// code ends in "08".
			Assert.Equal(Md5Hex(Encoding.ASCII.GetBytes(System.Environment.MachineName.ToUpper())).Substring(0, 2)
				+ Md5Hex(engine.UnRegisteredDetails.Key).Substring(0, 6)
				+ System.Environment.ProcessorCount.ToString("00"), code);
			// The log is read right after the call, without waiting, so GenerateSecurityCode must
			// have reported before returning. Demo.Clean above already started that server.
			string report = Demo.Reports.Last();
			Assert.StartsWith("1234\t" + System.Environment.MachineName + "\t", report);
			Assert.Contains("<sc>" + code + "</sc>", report);
		}

		[Fact]
		public void AMissingOrDamagedTokenFileReadsAsNoLicence()
		{
			Demo.Clean();
			new SearchEngine();
			Assert.True(SearchEngine.IsDemo);

			File.WriteAllText(Environment.SecurityFile, "not a token");
			SearchEngine engine = new SearchEngine();
			Assert.True(SearchEngine.IsDemo);
			Assert.False(engine.RegisteredDetails.IsValid);
		}
	}
}
