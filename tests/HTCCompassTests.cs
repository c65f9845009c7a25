using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace CompassHTC.Tests {
  // Runs the tests by name, so that the Start test comes first: the stand-in's driver has not been
  // started and its service not registered yet, and later tests find both done.
  public class ByName : ITestCaseOrderer {
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase {
      return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
    }
  }

  // One class, so the tests that share the stand-in's SEN0 file run one after another.
  [TestCaseOrderer("CompassHTC.Tests.ByName", "CompassHTC.Tests")]
  public class HTCCompassTests {
    private const string Readings = "X: 10\r\nY: -20\r\nZ: 300\r\nA: 271\r\nS: 5\r\n";

    [Fact]
    public void StartOpensTheSensorOnlyWhenItIsThere() {
      File.Delete("SEN0");
      ICompass compass = new HTCCompass();
      compass.Start();
      Assert.False(compass.IsValid);

      File.WriteAllText("SEN0", "10 -20 300 271 5");
      compass.Start();
      Assert.True(compass.IsValid);
      Assert.Equal(271, compass.Angle);
    }

    [Fact]
    public void UnstartedCompassGivesTheAngleAndFollowsIt() {
      File.WriteAllText("SEN0", "1 2 3 45 0");
      ICompass compass = new HTCCompass();
      Assert.Equal(45, compass.Angle);

      File.WriteAllText("SEN0", "1 2 3 90 0");
      Assert.Equal(90, compass.Angle);

      File.Delete("SEN0");
      Assert.Equal(-1, compass.Angle);
    }

    [Fact]
    public void UpdateDataFillsTheReadingsAndKeepsThemWhenAReadFails() {
      File.WriteAllText("SEN0", "10 -20 300 271 5");
      HTCCompass compass = new HTCCompass();
      compass.Start();
      Assert.True(compass.updateData());
      Assert.Equal(Readings, compass.ToString());

      File.WriteAllText("SEN0", "1 2 3");
      Assert.False(compass.updateData());
      Assert.Equal(Readings, compass.ToString());
    }

    [Fact]
    public void StopClearsIsValidAndResetSetsItAgain() {
      File.WriteAllText("SEN0", "10 -20 300 271 5");
      ICompass compass = new HTCCompass();
      HTCCompass other = new HTCCompass();
      compass.Start();
      other.Start();
      compass.Stop();
      Assert.False(compass.IsValid);
      // DIO_QUIT stopped the one driver that both compasses read.
      Assert.False(other.updateData());

      compass.Reset();
      Assert.True(compass.IsValid);
      Assert.Equal(271, compass.Angle);
    }
  }
}
