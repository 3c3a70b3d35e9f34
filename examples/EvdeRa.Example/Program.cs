// The libraries' one short example: reads an MPR file and prints what each job computes for it.
using EvdeRa.Collision;

var contact = CollisionDetector.Evaluate(new Cylinder(new(0, 0, 0), new(0, 0, 10), 2), new Cylinder(new(3, 0, 0), new(3, 0, 10), 2));
Console.WriteLine($"collision: {contact.Relation}");
