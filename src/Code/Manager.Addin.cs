namespace CaldaRen.Code
{
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Excel;

    /// <summary>
    /// What the add-in workbook's macros and ribbon callbacks call on the Manager. Manager has no
    /// class interface, so COM callers reach these members only through this interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("5B0F6D0E-2C47-4E7A-9C59-3A41C0D7E2B1")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IManager
    {
        void Explore();

        void GoBack();

        void RibbonOnLoad(IRibbonUI ribbon);

        void RibbonCommand(IRibbonControl control);

        bool RibbonGetButtonVisible(IRibbonControl control);
    }

    public partial class Manager : IManager
    {
        /// <summary>
        /// Opens the add-in workbook from the install folder unless a workbook of that name is
        /// open already.
        /// </summary>
        private void OpenAddin()
        {
            foreach (Workbook workbook in this._app.Workbooks)
            {
                if (workbook.Name == GL.AddinName)
                {
                    return;
                }
            }

            this._app.Workbooks.Open(Path.Combine(GL.InstallationPath, GL.AddinName));
        }
    }
}
