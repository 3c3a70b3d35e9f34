/*
 * Syntax-level enumerations for value quoting and raw parsed section kinds.
 */
namespace EvdeRa.Syntax;
internal enum MprQuoteStyle { Unquoted, Quoted }
internal enum MprSyntaxSectionKind { Header, VariableTable, CoordinateContainer, CoordinateSubSystem, Macro, Contour, ContourElement, Unknown }
