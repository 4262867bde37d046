/*
 * Chooses the template for a file list row's name. A FileSystemInfoItem gets
 * ViewMgrEditNameTemplate while its IsListBurnInEditMode flag is set, and ViewMgrNameTemplate
 * otherwise. Any other item, including null, goes to the base selector. The two templates are
 * plain settable properties and must be assigned before WPF asks for a template.
 */
using System.Windows;
using System.Windows.Controls;
using QuaneMex.DataSourceFactory;

namespace ClassicQuaneMex.ControlTemplate
{
    /// <summary>ファイル名テンプレートセレクタ</summary>
    public class FileItemNameTemplateSelector : DataTemplateSelector
    {
        /// <summary>ファイルマネージャー画面の名前表示部のテンプレート</summary>
        private DataTemplate _ViewMgrNameTemplate;
        /// <summary>ファイルマネージャー画面の編集名表示部のテンプレート</summary>
        private DataTemplate _ViewMgrEditNameTemplate;

        /// <summary>ファイルマネージャー画面の名前表示部のテンプレート</summary>
        public DataTemplate ViewMgrNameTemplate
        {
            get
            {
                return _ViewMgrNameTemplate;
            }
            set
            {
                _ViewMgrNameTemplate = value;
            }
        }

        /// <summary>ファイルマネージャー画面の編集名表示部のテンプレート</summary>
        public DataTemplate ViewMgrEditNameTemplate
        {
            get
            {
                return _ViewMgrEditNameTemplate;
            }
            set
            {
                _ViewMgrEditNameTemplate = value;
            }
        }


        // 重載函數
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DataTemplate selectTemplate = null;

            if ((item != null) && (item is FileSystemInfoItem))
            {
                FileSystemInfoItem fileItem = item as FileSystemInfoItem;

                // An unassigned property yields null, and that null is returned as is, because the
                // selector supplies no default of its own.
                selectTemplate = fileItem.IsListBurnInEditMode ? ViewMgrEditNameTemplate : ViewMgrNameTemplate;
            }
            else
            {
                selectTemplate = base.SelectTemplate(item, container);
            }

            return selectTemplate;
        }

    }



}
