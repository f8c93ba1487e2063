/*
 * Selects the basic or extended CSV layout for the header and rows.
 */
namespace MIVEVEX.MS_Annika.xiViewExporter
{
   public enum ReportItemKind
   {
      Basic = 0,
      Extended = 1
   }
}
