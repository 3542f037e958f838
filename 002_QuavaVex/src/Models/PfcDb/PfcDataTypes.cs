/*
 * Data type codes numbered 1 to 9; zero, the enum's default, has no name.
 */
namespace QuavaVex.Models.PfcDb
{
  public enum PfcDataTypes
  {
    HDT_BYTE = 1,
    HDT_WORD = 2,
    HDT_BOOL = 3,
    HDT_DWORD = 4,
    HDT_LPSTR = 5,
    HDT_LPVOID = 6,
    HDT_HPVOID = 7,
    HDT_BUFFER = 8,
    HDT_STRING = 9,
  }
}
