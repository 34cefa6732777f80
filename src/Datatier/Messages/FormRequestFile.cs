/*
 * Describes one file to attach: its form field name, its file name and its local path.
 */
namespace EvsaLio.Datatier.Messages {
	public class FormRequestFile {
		public string FieldName;
		public string FileName = "";
		public string FilePath;
	}
}
