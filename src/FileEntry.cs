/*
 * One stored item in a library file: its name parts, position, lengths and optional checksum,
 * filled in by LibraryFile while parsing the header.
 */
namespace LANTAVIA
{
	public class FileEntry
	{
		public string StoredName { get; internal set; }
		public string Extention { get; internal set; }
		public string ChkSum { get; internal set; }
		public long StartPosition { get; internal set; }
		public int StoredLength { get; internal set; }
		public int FileSize { get; internal set; }
		public long FileNumber { get; internal set; }
		public FileEntry() { }
	}
}
