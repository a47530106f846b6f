/*
 * Declares an internal class whose only member is one private Outlook mail item field.
 */
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace DrareVio
{
    internal class BellalioMailFormStamper
    {
        private MailItem item;
    }
}
