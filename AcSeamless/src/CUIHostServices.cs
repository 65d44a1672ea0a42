/*
 * Implements the CUI host interface with inert answers: messages and menu insertion are ignored,
 * lookups for files, images, registry root and enterprise CUI return null, the loaded menu group
 * list is always empty, OEM is false, and QueryMode always returns 1.
 */
using System.Collections;
using System.Drawing;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// No state is kept; every call gives the same result regardless of input.
    /// </summary>
    class CUIHostServices :IHostServices
    {
        public void DisplayMessage(string message, string title)
        {
            //Not implemented
        }

        public CustomizationSection EnterpriseCUIFile()
        {
            return null;
        }

        public string FindFile(string fileName)
        {
            return null;
        }

        public void GeneratePropertyCollection(ObjectType ot)
        {
            //Not implemented
        }

        public Bitmap GetCachedImage(string imageId, bool return_null)
        {
            return null;
        }

        public string GetDieselEvalString(string dieselExpression)
        {
            // The expression is returned as given, with no DIESEL evaluation.
            return dieselExpression;
        }

        public ArrayList GetLoadedMenuGroupNames()
        {
            return new ArrayList();
        }

        public void InsertMenuOnMenuBar(string menuGroupName, string alias)
        {
            //Not implemented
        }

        public bool IsOEM()
        {
            return false;
        }

        public int QueryMode()
        {
            return 1;
        }

        public string RegistryProductRootKey()
        {
            return null;
        }

        public void WriteMessage(string message)
        {
            //Not implemented
        }
    }    
}
