/*
 * Declares two delegate types for callbacks that receive a text string.
 */
namespace MyTVMail
{
  public delegate void setuplabelmessage(string text);

  /// <summary>
  /// Passes an integer alongside the text.
  /// </summary>
  public delegate void textlogmessage(string text, int number);
}
