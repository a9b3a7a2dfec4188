/*
 * Reports a failed open of the local commercial journal, carrying its path and inner cause.
 */
namespace OblaRo.Wpf;

internal sealed class CommercialJournalOpenException:InvalidOperationException
{
 public CommercialJournalOpenException(string journalPath,Exception inner):base("The local commercial journal could not be opened.",inner)
 {
  JournalPath=journalPath;
 }
 internal string JournalPath{get;}
}
