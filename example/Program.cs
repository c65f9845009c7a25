/*
 * Starts an HTCCompass, prints whether it is valid, its angle and its readings, then stops it.
 */
using System;
using CompassHTC;

namespace Example {
  public class Program {
    public static void Main(string[] args) {
      ICompass compass = new HTCCompass();
      compass.Start();
      Console.WriteLine("IsValid: " + compass.IsValid);
      Console.WriteLine("Angle: " + compass.Angle);
      Console.Write(compass.ToString());
      compass.Stop();
    }
  }
}
