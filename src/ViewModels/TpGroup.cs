/*
 * Names a group of templates and keeps them in an observable list, so bound views see additions
 * and removals; the group displays as its name.
 */
using System.Collections.ObjectModel;
using MovieMaker.Models.Model.Templates;

namespace MovieMaker.TemplateModule.ViewModels
{
    public class TpGroup
    {
        public string GroupName { get; set; }

        public ObservableCollection<TemplateModel> Items { get; set; }

        public TpGroup()
        {
            Items = new ObservableCollection<TemplateModel>();
        }

        public override string ToString() { return GroupName; }
    }
}
