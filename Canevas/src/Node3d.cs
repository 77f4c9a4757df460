/*
 * Prints a test message once, when the node becomes ready.
 */
using Godot;

public partial class Node3d : Node3D
{
    public override void _Ready()
    {
        GD.Print("test");
    }

    public override void _Process(double delta)
    {
    }
}
