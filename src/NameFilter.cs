/*
 * Decides whether a list item stays visible: empty search text passes everything, otherwise only a
 * TemplateModel whose name contains the text passes.
 */
using MovieMaker.Models.Model.Templates;
using System;
using System.Linq;

namespace MovieMaker.TemplateModule
{
    internal class NameFilter
    {
        public string NameTxt { get; set; }

        public NameFilter(string nameTxt)
        {
            this.NameTxt = nameTxt;
        }

        public bool FilterItem(object item)
        {
            if (string.IsNullOrEmpty(this.NameTxt))
            {
                return true;
            }
            TemplateModel tModel = item as TemplateModel;
            if (tModel == null)
            {
                return false;
            }
            // Both sides are lowercased, so the text "wed" keeps a template named "Wedding Day".
            return tModel.Name.ToLower().Contains(this.NameTxt.ToLower());
        }
    }
}
