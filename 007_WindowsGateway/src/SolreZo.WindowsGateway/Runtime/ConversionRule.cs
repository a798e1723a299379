using System;
using System.Collections.Generic;

namespace SolreZo.WindowsGateway
{
  public class ConversionRule
  {
    public List<ConversionCondition> Conditions = new List<ConversionCondition>();

    public EConversionRuleOperator Operator;

    public double ConversionArgument;

    /// <summary>
    /// Converts the specified value
    /// </summary>
    /// <param name="value">The value.</param>
    public double Convert(double value)
    {
      // Conditions are combined with AND. An empty list means the operator always applies.
      bool conversionRequired = true;
      foreach (ConversionCondition condition in Conditions)
        conversionRequired &= condition.Check(value);

      if (conversionRequired)
      {
        // For example, Multiply with argument 2 turns 3.5 into 7. An unlisted operator or a failed
        // condition returns value unchanged.
        switch (Operator)
        {
          case EConversionRuleOperator.Add:
            return value += ConversionArgument;
          case EConversionRuleOperator.Multiply:
            return value *= ConversionArgument;
          case EConversionRuleOperator.Set:
            return value = ConversionArgument;
        }        
      }
      return value;
    }
  }

  /// <summary>
  /// A ValueToStateRule is a rule which compares the current Value with the conditions of the rule. If the Rule is fulfilled the state changes.
  /// </summary>
  public class ValueToStateRule : ConversionRule
  {
    public EDataValueState NewState;

    /// <summary>
    /// oldState is overwritten only when every condition holds. Otherwise the caller's state is
    /// kept.
    /// </summary>
    public void Convert(double value, ref EDataValueState oldState)
    {
      bool conversionRequired = true;
      foreach (ConversionCondition condition in Conditions)
        conversionRequired &= condition.Check(value);

      if (conversionRequired)
      {
        oldState = NewState;
      }
    }
  }

  /// <summary>
  /// Checks if the StateRule is fulfilled if so the value is changed if not the old value is returned.
  /// </summary>
  public class StateToValueRule : ConversionRule
  {
    public object NewValue;

    /// <summary>
    /// The state itself is handed to the conditions, so Invalid matches a NotValid state. oldValue
    /// is only read, never assigned.
    /// </summary>
    public object Convert(EDataValueState state, ref object oldValue)
    {
      bool conversionRequired = true;
      foreach (ConversionCondition condition in Conditions)
        conversionRequired &= condition.Check(state);

      if (conversionRequired)
      {
        return NewValue;
      }
      return oldValue;
    }
  }
}
