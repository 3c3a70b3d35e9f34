/*
 * Registers the process-parameter fields each macro code exposes and later attaches fixed
 * candidate values to enumerated keys. AddTo runs once per macro code and adds fields to the
 * builder in the order its branches run. DescribeChoices works on an already built macro
 * definition: it looks each key up and sets Choices only where that field exists, so a key missing
 * from that macro is skipped. A code matched by no branch gets no fields and no choices.
 */
using System;

namespace EvdeRa;

/// <summary>
/// 为各加工指令定义可见加工参数。
/// </summary>
internal static class MprProcessParameterDefinitions
{
    /// <summary>
    /// Each branch tests the code directly, and codes outside 102–105, 109 and 112 add nothing. For
    /// example, code 103 adds MD, then ZT, RM, VW and F_, then BM2.
    /// </summary>
    public static void AddTo(MprDefinitionBuilder builder, int code)
    {
        // Both local functions capture owner, so every field added here belongs to this macro.
        MprSectionDefinitionId owner = MprSectionDefinitionId.ForMacro(code);
        if (code == 103 || code == 105 || code == 112)
            String("MD", "自定义子程序");
        if (code == 105 || code == 112)
            builder.Add(MprDefinitionFactory.Integer(owner, "OSZI",
                "摆动铣削", MprUnit.None,
                MprFieldCategory.ProcessParameter));
        // F_ also appears in the 105 and 109 blocks. These blocks exclude each other by code, so
        // each code adds F_ at most once.
        if (code == 102 || code == 103 || code == 104)
        {
            Number("ZT", "进给深度", MprUnit.Millimeter);
            Number("RM", "退刀尺寸", MprUnit.Millimeter);
            Number("VW", "停留时间原值", MprUnit.None);
            Number("F_", "编程进给速度", MprUnit.MeterPerMinute);
            if (code == 103)
                String("BM2", "钻孔循环");
        }
        if (code == 105)
        {
            Number("AB", "额外轮廓偏置", MprUnit.Millimeter);
            Number("VLS", "起点延长", MprUnit.Millimeter);
            Number("VLE", "终点延长", MprUnit.Millimeter);
            Number("F_", "编程进给速度", MprUnit.MeterPerMinute);
            builder.Add(MprDefinitionFactory.Integer(owner, "STUFEN",
                "分层铣削", MprUnit.None,
                MprFieldCategory.ProcessParameter));
        }
        if (code == 109)
        {
            Number("AD", "主切割偏置", MprUnit.Millimeter);
            Number("TV", "预划线深度", MprUnit.Millimeter);
            Number("VZ", "预划线 Z", MprUnit.Millimeter);
            Number("VT", "预划线偏置", MprUnit.Millimeter);
            String("EM", "插入模式");
            String("RK", "锯片侧别");
            String("MN", "主锯切模式");
            String("MV", "预划线模式");
            Number("F_", "编程进给速度", MprUnit.MeterPerMinute);
        }
        // Separate checks that follow the 109 block, so for code 109 XY and then ZU come after F_.
        // Code 112 registers ZT here under a label of its own.
        if (code == 109)
            Number("XY", "横向进刀比例", MprUnit.Percent);
        if (code == 112)
            Number("ZT", "分层深度", MprUnit.Millimeter);
        if (code == 109 || code == 112)
            Number("ZU", "Z 向进给速度", MprUnit.MeterPerMinute);

        // The default unit is Millimeter, though every caller passes a unit explicitly.
        void Number(string key, string label, MprUnit unit = MprUnit.Millimeter)
        {
            builder.Add(MprDefinitionFactory.Number(owner, key, label, unit,
                MprFieldCategory.ProcessParameter));
        }

        // String parameters always carry MprUnit.None.
        void String(string key, string label)
        {
            builder.Add(MprDefinitionFactory.String(owner, key, label,
                MprFieldCategory.ProcessParameter, MprUnit.None));
        }
    }

    /// 为宏可见的固定枚举键补充显式候选值。
    internal static void DescribeChoices(MprMacroDefinition definition)
    {
        // Expects a macro definition that carries a code. Codes without a case, such as 124, get
        // no choices.
        switch (definition.Code!.Value)
        {
            case 102:
                Choices("MI", "0", "1");
                Choices("BM", "LS", "SS", "LSL", "SSS", "BMR");
                break;
            case 103:
                Choices("MI", "0", "1");
                Choices("BM", "XP", "XM", "YP", "YM", "C");
                Choices("BM2", "STD", "BMR");
                break;
            case 104:
                Choices("BM", "STD", "BMR");
                break;
            case 105:
                Choices("RI", "0", "1");
                Choices("EM", "0", "1");
                Choices("MDA", "TAN", "SEI", "SEN", "NOCHECK");
                Choices("MDE", "TAN_AB", "SEI_AB", "SEN_AB", "NOCHECK_AB");
                Choices("RK", "WRKL", "NoWRK", "WRKR");
                break;
            case 109:
                Choices("EM", "MOD0", "MOD1", "MOD2");
                Choices("MN", "GL", "GGL");
                Choices("MV", "GL", "GGL");
                Choices("RK", "WRKL", "NoWRK", "WRKR");
                break;
            case 112:
                Choices("DS", "0", "1");
                break;
        }
        // Each call gets a fresh params array, so the list can take ownership of it without
        // sharing it with another field. A key the macro lacks is ignored; BM2, for instance, is
        // added by AddTo only for code 103.
        void Choices(string key, params string[] values)
        {
            MprFieldDefinition? field = definition.FindField(key);
            if (field != null)
                field.Choices = MprSnapshotList.FromOwnedArray(values);
        }
    }
}
