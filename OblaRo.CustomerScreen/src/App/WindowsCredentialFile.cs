/*
 * Keeps each protected string in its own file under the user's local application data, encrypted
 * with Windows data protection for the current user; WriteAsync produces the files that ReadAsync
 * decodes, and both find them through FilePath by key.
 */
namespace OblaRo.App;

using System.IO;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

/// <summary>
/// Stores one per-user encrypted file for each protected value.
/// </summary>
internal static class WindowsCredentialFile
{
	internal static string FilePath(string key) => Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.LocalApplicationData),"OblaRo","Connections",
			key+".protected");

	internal static async Task<string?> ReadAsync(string key)
	{
		string path = FilePath(key);
		// A missing file yields null rather than an error.
		if(!File.Exists(path)) return null;
		var protector = new DataProtectionProvider();
		var protectedValue = CryptographicBuffer.CreateFromByteArray(await File.ReadAllBytesAsync(path));
		var value = await protector.UnprotectAsync(protectedValue);
		return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, value);
	}

	internal static async Task WriteAsync(string key,string value)
	{
		var protector = new DataProtectionProvider("LOCAL=user");
		var encoded = CryptographicBuffer.ConvertStringToBinary(value,BinaryStringEncoding.Utf8);
		var protectedValue=await protector.ProtectAsync(encoded);
		CryptographicBuffer.CopyToByteArray(protectedValue,out byte[] bytes);
		string path=FilePath(key);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// The bytes go to a uniquely named temporary file that is then moved over the target, so a
		// reader never sees a partly written file; the finally removes the temporary file if the
		// move did not happen.
		string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
		try
		{
			await using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
			{
				await stream.WriteAsync(bytes);
				stream.Flush(flushToDisk:true);
			}
			File.Move(temporary,path,overwrite:true);
		}
		finally{if(File.Exists(temporary))File.Delete(temporary);}
	}
}
