using System;

namespace SolreZo.WindowsGateway
{
  public class ConversionCondition
  {
    public EConversionRuleCondition Condition;

    public object ConversionRuleConditionArgument;

    public bool Check(object value)
    {
      switch (Condition)
      {
        case EConversionRuleCondition.Greater:
          return (Convert.ToDouble(value) > Convert.ToDouble(ConversionRuleConditionArgument));
        case EConversionRuleCondition.Smaller:
          return (Convert.ToDouble(value) < Convert.ToDouble(ConversionRuleConditionArgument));
        case EConversionRuleCondition.GreaterOrEqual:
          return (Convert.ToDouble(value) >= Convert.ToDouble(ConversionRuleConditionArgument));
        case EConversionRuleCondition.SmallerOrEqual:
          return (Convert.ToDouble(value) <= Convert.ToDouble(ConversionRuleConditionArgument));
        case EConversionRuleCondition.Equals:
          return (Convert.ToDouble(value) == Convert.ToDouble(ConversionRuleConditionArgument));
        case EConversionRuleCondition.Invalid:
          // This is an object equality check, so a numeric value gives false. A null value throws.
          return value.Equals(EDataValueState.NotValid);
        default:
          return false;
      }
    }
  }
}
