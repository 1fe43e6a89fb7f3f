using RoR2;
using UnityEngine;
using Console = System.Console;

namespace LucanaExample
{
    // Reads back what the procedural animation and cosmetics did to her model.
    public static class ModelReadout
    {
        public static void Print(CharacterBody body)
        {
            Transform model = body.modelLocator.modelTransform;
            Console.WriteLine("model " + model.name + " at " + model.position.ToString("0.00"));
        }
    }
}
