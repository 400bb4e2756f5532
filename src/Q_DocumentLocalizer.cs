/*
 * Declares an empty class in the DocumentGeneration namespace.
 */
using DevExpress.XtraRichEdit.API.Native;

namespace DocumentGeneration
{
    class Q_DocumentLocalizer
    {

    }
    
}
