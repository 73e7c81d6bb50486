/*
 * A plain data holder: an object number string and two single-character level fields.
 */
namespace CysaVik
{
  class SignalLevelEntry
  {
    public string object_nr { get; set; }
    public char level { get; set; }
    public char retranslator_level { get; set; }
  }
}
