/*
 * Checks CObjectModelEmitter by compiling its output together with a hand-written main. A
 * Rectangle with width 3 and height 4, viewed as a Shape, must answer through the vtable. Naming
 * an unknown interface, or giving a method parameter types that differ from the interface's, must
 * throw ArgumentException.
 */
namespace ExtendedLanguageCores.Tests;

public class CObjectModelEmitterTests
{
    private static readonly CObjectInterface Shape = new("Shape", [new("int", "area", [new("int", "instance")], string.Empty)]);

    private static CObjectClass Rectangle(params string[] interfaces) => new(
        "Rectangle",
        [new("int", "width"), new("int", "height")],
        [new("int", "area", [new("int", "factor")], "return self->width * self->height * factor;")],
        interfaces);

    [Fact]
    public void InterfaceCallDispatchesThroughTheVtable()
    {
        string unit = CObjectModelEmitter.Emit([Shape], [Rectangle("Shape")]) +
            "#include <stdio.h>\nint main(void)\n{\n    Rectangle rectangle = { 3, 4 };\n    Shape shape = Rectangle_as_Shape(&rectangle);\n" +
            "    printf(\"%d\\n\", shape.vtable->area(shape.instance, 2));\n    return 0;\n}\n";

        // The vtable call passes factor 2, so area returns 3 * 4 * 2 = 24; printf adds the newline
        // and main returns 0.
        Assert.Equal(("24\n", 0), CProgram.Run(unit));
    }

    [Fact]
    public void ClassesMustImplementKnownInterfacesWithTheirSignatures()
    {
        Assert.Throws<ArgumentException>(() => CObjectModelEmitter.Emit([Shape], [Rectangle("Solid")]));

        // Only the parameter type changes, from int to long, so this refusal can come only from
        // comparing signatures, not from the method's name.
        var mismatched = Rectangle("Shape") with { Methods = [new("int", "area", [new("long", "factor")], "return 0;")] };
        Assert.Throws<ArgumentException>(() => CObjectModelEmitter.Emit([Shape], [mismatched]));
    }
}
