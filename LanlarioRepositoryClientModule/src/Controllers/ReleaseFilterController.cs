/*
 * Filters Release list views by their Preview flag through a single-choice "Release Type" action
 * with the choices All, Preview and Release. Each choice swaps a named entry in the collection
 * source criteria: it removes the other two keys and adds its own. Activation runs All, so the
 * list opens unfiltered.
 */
using Lanlario.Repository.Client.Module.Controllers;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;

namespace Lanlario.Repository.Client.Module.Controllers
{
    public class ReleaseFilterController : ObjectViewController<ListView, Release>
    {

        BinaryOperator criteriaPreview = new BinaryOperator("Preview", true);
        BinaryOperator criteriaNotPreview = new BinaryOperator("Preview", false);
        /// <summary>
        /// This is Preview true or Preview false, so under All every Release holding either value
        /// is listed.
        /// </summary>
        CriteriaOperator criteriaAll;
        SingleChoiceAction releaseType;
        ChoiceActionItem AllChoice;
        ChoiceActionItem releaseChoice = new ChoiceActionItem("Release", null);

        public ReleaseFilterController()
        {
            releaseType = new SingleChoiceAction(this, "ReleaseViewController.ReleaseType", PredefinedCategory.Edit);
            releaseType.Caption = "Release Type";
            releaseType.ConfirmationMessage = null;
            releaseType.Execute += ReleaseType_Execute;
            
            AllChoice = new ChoiceActionItem("All", null);
            releaseType.Items.Add(AllChoice);
            releaseType.Items.Add(new ChoiceActionItem("Preview", null));
            releaseType.Items.Add(releaseChoice);
            criteriaAll = CriteriaOperator.Or(criteriaPreview, criteriaNotPreview);
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Executing the choice in code puts the criteria keys into a known state each time the
            // view opens.
            releaseType.DoExecute(AllChoice);
        }

        private void ReleaseType_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            // The branches match on item captions, so renaming an item in the constructor without
            // also changing these strings makes that choice do nothing.
            if(e.SelectedChoiceActionItem.Caption == "All")
            {
                // Remove finds entries by key, so these strings must match the keys used in the
                // Add calls.
                View.CollectionSource.Criteria.Remove("criteriaPreview");
                View.CollectionSource.Criteria.Remove("criteriaNotPreview");
                View.CollectionSource.Criteria.Add("criteriaAll", criteriaAll);
            }

            if (e.SelectedChoiceActionItem.Caption == "Preview")
            {
                View.CollectionSource.Criteria.Remove("criteriaAll");
                View.CollectionSource.Criteria.Remove("criteriaNotPreview");
                View.CollectionSource.Criteria.Add("criteriaPreview", criteriaPreview);
            }

            if (e.SelectedChoiceActionItem.Caption == "Release")
            {
                View.CollectionSource.Criteria.Remove("criteriaAll");
                View.CollectionSource.Criteria.Remove("criteriaPreview");
                View.CollectionSource.Criteria.Add("criteriaNotPreview", criteriaNotPreview);
            }
        }
    }
}
