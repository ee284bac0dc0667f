/*
 * Registers a panel that lists medical treatments for conditions and lets the player pay for them.
 * Each refresh reapplies the static text and shows a locked notice when the medical facility has
 * no level. It then rebuilds the treatment list from the service into a reusable pool of rows.
 * Clicking a row completes that treatment, paying from the backpack, and then refreshes the whole
 * panel so every row shows the new state.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    public sealed class ExtractionMedicalPanel : BasePanel
    {
        public const POBPanelKey RegisteredPanelKey = POBPanelKey.ExtractionMedicalPanel;

        private const string MedicalTitleText = "Extraction_MedicalTitle";
        private const string MedicalFacilityLockedText = "Extraction_MedicalFacilityLocked";
        private const string MedicalTreatmentLockedText = "Extraction_MedicalTreatmentLocked";
        private const string BackText = "Extraction_Back";

        /// <summary>
        /// Maps known condition ids to localization keys; any other id is shown as its raw text.
        /// </summary>
        private static readonly Dictionary<string, string> ConditionNameKeys = new Dictionary<string, string>
        {
            ["bleeding"] = "Extraction_Condition_Bleeding",
            ["fracture"] = "Extraction_Condition_Fracture",
            ["infection"] = "Extraction_Condition_Infection",
        };

        /// <summary>
        /// Rows are created on demand and kept. The buffer is cleared and refilled on each refresh,
        /// so neither list is rebuilt from scratch.
        /// </summary>
        private readonly List<ExtractionMedicalTreatmentRowInfo> treatmentRowPool = new List<ExtractionMedicalTreatmentRowInfo>();
        private readonly List<ExtractionMedicalTreatmentView> treatmentBuffer = new List<ExtractionMedicalTreatmentView>();
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Transform treatmentContainer;
        [SerializeField] private ExtractionMedicalTreatmentRowInfo treatmentRowPrefab;

        public override bool CanRegisterPanel => true;

        protected override UniTask OnInitAsync()
        {
            ApplyStaticLocalizedText();
            return UniTask.CompletedTask;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Refresh();
        }

        private void Refresh()
        {
            ApplyStaticLocalizedText();
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            RefreshStatus(service);
            RefreshTreatments(service);
        }

        private void RefreshStatus(ExtractionRuntimeService service)
        {
            // The facility counts as present only when a level is found and is above zero;
            // otherwise the status shows the locked notice.
            var hasFacility = service.TryGetFacilityLevel(ExtractionFacilityType.Medical, out var level)
                              && level > 0;
            if (statusText) statusText.text = hasFacility ? string.Empty : T(MedicalFacilityLockedText);
        }

        private void RefreshTreatments(ExtractionRuntimeService service)
        {
            treatmentBuffer.Clear();
            // The return value is ignored. If nothing is filled in, every pooled row ends up
            // hidden.
            service.TryGetAllMedicalTreatmentViews(new ExtractionNoOpMetaProgressProvider(), treatmentBuffer);
            EnsureRowCapacity(treatmentBuffer.Count);
            // Loops over the whole pool rather than the buffer, so rows left over from a longer
            // earlier list are deactivated. For example, with a pool of 5 and 3 treatments, rows
            // 0-2 are bound and rows 3-4 are hidden.
            for (var i = 0; i < treatmentRowPool.Count; i++)
            {
                var hasData = i < treatmentBuffer.Count;
                treatmentRowPool[i].gameObject.SetActive(hasData);
                if (!hasData)
                {
                    continue;
                }

                var treatment = treatmentBuffer[i];
                // A row is locked when the medical level is too low or the condition is already
                // treated. It is actionable only when unlocked and the cost is affordable, so an
                // unlocked but unaffordable row shows no lock yet has a disabled button.
                var locked = !treatment.MeetsMedicalLevel || treatment.IsAlreadyTreated;
                var canActNow = !locked && treatment.CanAffordCost;
                treatmentRowPool[i].Bind(
                    treatment.TreatmentId,
                    ResolveConditionName(treatment.ConditionId),
                    $"{ExtractionItemNameResolver.Resolve(service, treatment.CostItemDefinitionId)} x{treatment.CostQuantity}",
                    T(MedicalTreatmentLockedText),
                    locked,
                    canActNow,
                    HandleTreatClicked);
            }
        }

        private void HandleTreatClicked(string treatmentId)
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            // The cost is paid from the Backpack container only. The result is ignored and the
            // panel refreshes either way.
            service.TryCompleteMedicalTreatment(
                treatmentId,
                new List<ExtractionInventoryContainerType>
                {
                    ExtractionInventoryContainerType.Backpack,
                });
            Refresh();
        }

        private static string ResolveConditionName(string conditionId)
        {
            return ConditionNameKeys.TryGetValue(conditionId, out var key)
                ? T(key)
                : conditionId;
        }

        private void EnsureRowCapacity(int count)
        {
            // Grows the pool to at least count rows under treatmentContainer and never removes
            // rows.
            while (treatmentRowPool.Count < count)
            {
                treatmentRowPool.Add(Instantiate(treatmentRowPrefab, treatmentContainer));
            }
        }

        private void ApplyStaticLocalizedText()
        {
            // Sets the title on a child object named 'Title' and the back label on the base
            // panel's exit button.
            SetChildText("Title", T(MedicalTitleText));
            SetButtonText(exitButton, T(BackText));
        }

        private void SetChildText(string childName, string text)
        {
            ExtractionPanelTextUtility.SetChildText(transform, childName, text);
        }

        private static void SetButtonText(Button button, string text)
        {
            ExtractionPanelTextUtility.SetButtonText(button, text);
        }

        private static string T(string key)
        {
            return ExtractionPanelTextUtility.Localize(key);
        }
    }
}
