/*
 * Renders the portal's categories as nested ul/li lists of ASP.NET check boxes inside a given
 * placeholder. Create loads the whole category list once into NewsCategoriesList and adds a root
 * div whose classes carry the expanded flag and the select mode. It then calls AddChildren from
 * parent id 0, which recurses, and each call scans the whole list for that parent's children.
 * Prefix goes into every check box ID, so it must be set before Create.
 */
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace EvriRen.Modules.LanraVexNews.Categories
{
    /// <summary>
    /// The member's name is written into the tree's CSS class by Create, so renaming it changes the
    /// rendered class.
    /// </summary>
    public enum TreeViewDDLSelect
    {
        Search_CategorySelect
    }

    /// <summary>
    /// The portal's categories as a tree of check boxes in a placeholder.
    /// Check box ids: Prefix + "cbCategory" + ModuleId + "_" + CategoryID.
    /// </summary>
    public class CategoryTreeView
    {
        private readonly int portalId;
        private readonly int moduleId;

        public PlaceHolder phTreeView { get; private set; }
        public List<CategoryShort> NewsCategoriesList { get; private set; }
        public string Prefix { get; set; }

        public CategoryTreeView(int portalId, int moduleId, PlaceHolder placeHolder)
        {
            this.portalId = portalId;
            this.moduleId = moduleId;
            phTreeView = placeHolder;
            // Default ID prefix; callers that need other IDs must change Prefix before Create.
            Prefix = "tv";
        }

        /// <summary>Builds the tree; the categories in selectedCategories start checked.</summary>
        public void Create(List<int> selectedCategories, TreeViewDDLSelect selectMode, bool expanded, string onClientClick)
        {
            // The list is reloaded on each Create, and AddChildren reads only this copy.
            NewsCategoriesList = CategoryDB.GetNewsCategories(portalId);
            var tree = new HtmlGenericControl("div");
            // With expanded set and Search_CategorySelect, this gives the class "categoryTreeView
            // expanded Search_CategorySelect".
            tree.Attributes["class"] = "categoryTreeView" + (expanded ? " expanded" : string.Empty) + " " + selectMode;
            phTreeView.Controls.Add(tree);
            AddChildren(tree, 0, selectedCategories, onClientClick);
        }

        /// <summary>
        /// A category appears only if its chain of parents leads to 0 through categories in the
        /// list, so rows with a missing parent are never rendered.
        /// </summary>
        private void AddChildren(HtmlGenericControl parent, int parentId, List<int> selectedCategories, string onClientClick)
        {
            HtmlGenericControl list = null;
            foreach (CategoryShort category in NewsCategoriesList)
            {
                if (category.ParentCategory != parentId)
                    continue;
                // The ul is created on the first child found, so a category with no children gets
                // no empty list under it.
                if (list == null)
                {
                    list = new HtmlGenericControl("ul");
                    parent.Controls.Add(list);
                }
                var item = new HtmlGenericControl("li");
                // The ID joins Prefix, a resource string, the module id, another resource string
                // and the category id, so IDs differ per module and category. A box starts checked
                // only when selectedCategories is not null and holds its id.
                var checkBox = new CheckBox
                {
                    ID = Prefix + ResourceTable.Values.Get(27534) + moduleId + ResourceTable.Values.Get(27542) + category.CategoryID,
                    Text = category.CategoryName,
                    Checked = selectedCategories != null && selectedCategories.Contains(category.CategoryID)
                };
                // An onclick attribute is written only when a handler was given.
                if (!string.IsNullOrEmpty(onClientClick))
                    checkBox.Attributes["onclick"] = onClientClick;
                item.Controls.Add(checkBox);
                list.Controls.Add(item);
                // Children are added inside this li after its check box, which nests each subtree
                // under its parent's box.
                AddChildren(item, category.CategoryID, selectedCategories, onClientClick);
            }
        }
    }
}
