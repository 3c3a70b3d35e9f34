/*
 * Defines the two boolean condition fields that each drilling macro class builds for its own
 * owner; AddTo registers Condition before Enable.
 */
namespace EvdeRa;

internal sealed class MprActivationDefinitions
{
    public MprActivationDefinitions(MprSectionDefinitionId owner)
    { Condition = MprDefinitionFactory.Condition(owner, "??", "加工条件"); Enable = MprDefinitionFactory.Condition(owner, "EN", "启用条件"); }
    public MprFieldDefinition<bool> Condition { get; }
    public MprFieldDefinition<bool> Enable { get; }
    public void AddTo(MprDefinitionBuilder builder) { builder.Add(Condition); builder.Add(Enable); }
}
