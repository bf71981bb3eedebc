using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using App.Licensing;

namespace LORVATOR.ViewModels
{
    /// <summary>
    /// One row in the Rule Builder UI: a field name, an operator selection,
    /// and (where applicable) a value string.
    /// </summary>
    public class QueryRuleViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Labels shown in the operator dropdown, in the same order as the operator values.
        /// </summary>
        public static readonly string[] OperatorLabels =
        {
            "Contains",
            "Does not contain",
            "Equals",
            "Does not equal",
            "Greater than",
            "Less than",
            "Has a value",
            "Has no value",
            "Is Yes",
            "Is No"
        };

        /// <summary>
        /// Parallel to OperatorLabels: index i in one array pairs with index i in the other, so
        /// both must keep the same length and order or the label and operator lookups drift apart.
        /// </summary>
        private static readonly ItemKind[] operatorValues =
        {
            ItemKind.Contains,
            ItemKind.DoesNotContain,
            ItemKind.Equal,
            ItemKind.DoesNotEqual,
            ItemKind.GreaterThan,
            ItemKind.LessThan,
            ItemKind.HasValue,
            ItemKind.HasNoValue,
            ItemKind.IsYes,
            ItemKind.IsNo
        };

        private string field;
        private ItemKind op;
        private string value;
        private readonly Func<string, IList<string>> valueProvider;
        private readonly ObservableCollection<string> availableFields;
        private readonly ObservableCollection<string> valueOptions = new ObservableCollection<string>();
        private bool hasValueOptions;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Parameter names offered in the row's field dropdown.
        /// </summary>
        public ObservableCollection<string> AvailableFields => availableFields;

        /// <summary>
        /// Suggested values for the selected field, filled from the value provider.
        /// </summary>
        public ObservableCollection<string> ValueOptions => valueOptions;

        /// <summary>
        /// True only while ValueOptions holds at least one suggestion for the current field.
        /// </summary>
        public bool HasValueOptions
        {
            get => hasValueOptions;
            private set { hasValueOptions = value; OnChanged(nameof(HasValueOptions)); }
        }

        public string[] OperatorOptions => OperatorLabels;

        /// <summary>
        /// The field list is the caller's collection and is shared as is, so changes made by the
        /// caller show up in this row's dropdown.
        /// </summary>
        public QueryRuleViewModel(ObservableCollection<string> availableFields, Func<string, IList<string>> valueProvider = null)
        {
            this.availableFields = availableFields;
            this.valueProvider = valueProvider;
        }

        public string Field
        {
            get => field;
            set
            {
                // Setting the field always reloads the value suggestions, even when the field name
                // is unchanged.
                field = value;
                OnChanged(nameof(Field));
                RefreshValueOptions();
            }
        }

        private void RefreshValueOptions()
        {
            // Old suggestions are cleared first, so a field with no suggestions never keeps the
            // previous field's list.
            valueOptions.Clear();

            // A missing provider, a null result or an empty result all end with HasValueOptions
            // set to false.
            IList<string> options = valueProvider?.Invoke(field);
            if (options != null && options.Count > 0)
            {
                foreach (var opt in options)
                    valueOptions.Add(opt);

                HasValueOptions = true;
            }
            else
            {
                HasValueOptions = false;
            }
        }

        public string SelectedOperatorLabel
        {
            // Assumes op is always one of operatorValues; with no operator chosen it holds the
            // enum default, which reads correctly only if that default is Contains.
            get => OperatorOptions[Array.IndexOf(operatorValues, op)];
            set
            {
                // An unknown label gives index -1, and the current operator is then left unchanged
                // with no change event raised.
                int idx = Array.IndexOf(OperatorOptions, value);
                if (idx >= 0)
                {
                    op = operatorValues[idx];
                    OnChanged(nameof(SelectedOperatorLabel));
                    // NeedsValue depends on op, so it is announced here to let the value box show
                    // or hide along with the operator.
                    OnChanged(nameof(NeedsValue));
                }
            }
        }

        /// <summary>
        /// The last four operators (has a value, has no value, is Yes, is No) need no value.
        /// </summary>
        public bool NeedsValue => op != ItemKind.HasValue && op != ItemKind.HasNoValue
                                  && op != ItemKind.IsYes && op != ItemKind.IsNo;

        /// <summary>
        /// Raw string value of the rule.
        /// </summary>
        public string Value
        {
            get => value;
            set { this.value = value; OnChanged(nameof(Value)); }
        }

        /// <summary>
        /// Field, operator and value are copied exactly as they are, so the value is passed on even
        /// when NeedsValue is false.
        /// </summary>
        public FilterRule CreateRule()
        {
            var rule = new FilterRule();
            rule.ParameterName = field;
            rule.Operator = op;
            rule.Value = value;
            return rule;
        }

        /// <summary>
        /// Raises PropertyChanged for the named property.
        /// </summary>
        private void OnChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
