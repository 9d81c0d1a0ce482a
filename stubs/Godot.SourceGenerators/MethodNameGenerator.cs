// Stand-in for the engine's C# source generators (written for this project's calls, not taken
// from the engine): for every partial class deriving from Godot.GodotObject it emits the nested
// `MethodName` class with one StringName per method, as `Rpc(MethodName.X, …)` reads them.
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Godot.SourceGenerators;

[Generator]
public sealed class MethodNameGenerator : IIncrementalGenerator
{
    /// <summary>
    /// Only the nested MethodName class is generated here; the engine's method generator also adds
    /// the members that invoke, look up and list a class's methods.
    /// </summary>
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var classes = context.SyntaxProvider.CreateSyntaxProvider(
            static (node, _) => node is ClassDeclarationSyntax c && c.Modifiers.Any(m => m.Text == "partial"),
            static (ctx, _) => ctx.SemanticModel.GetDeclaredSymbol((ClassDeclarationSyntax)ctx.Node) as INamedTypeSymbol)
            .Where(static s => s is not null)
            .Collect();

        context.RegisterSourceOutput(classes, static (spc, list) =>
        {
            foreach (var type in list.Distinct(SymbolEqualityComparer.Default).Cast<INamedTypeSymbol>())
            {
                // Nested classes are skipped here, whereas the engine's generators also handle a
                // class nested inside partial outer classes.
                if (!DerivesFromGodotObject(type) || type.ContainingType != null || type.IsGenericType) continue;
                var names = type.GetMembers().OfType<IMethodSymbol>()
                    .Where(m => m.MethodKind == MethodKind.Ordinary && !m.IsImplicitlyDeclared)
                    .Select(m => m.Name).Distinct().OrderBy(n => n);
                var sb = new StringBuilder("#pragma warning disable CS0109\n");
                if (!type.ContainingNamespace.IsGlobalNamespace)
                    sb.Append("namespace ").Append(type.ContainingNamespace.ToDisplayString()).AppendLine(";");
                sb.Append("partial class ").Append(type.Name).AppendLine();
                sb.AppendLine("{");
                sb.Append("    public new class MethodName : global::").Append(type.BaseType!.ToDisplayString()).AppendLine(".MethodName");
                sb.AppendLine("    {");
                foreach (var n in names)
                    sb.Append("        public new static readonly global::Godot.StringName ").Append(n).Append(" = \"").Append(n).AppendLine("\";");
                sb.AppendLine("    }");
                sb.AppendLine("}");
                spc.AddSource(type.ToDisplayString().Replace('<', '_').Replace('>', '_') + ".MethodName.g.cs", sb.ToString());
            }
        });
    }

    private static bool DerivesFromGodotObject(INamedTypeSymbol type)
    {
        for (var t = type.BaseType; t != null; t = t.BaseType)
            if (t.ToDisplayString() == "Godot.GodotObject") return true;
        return false;
    }
}
