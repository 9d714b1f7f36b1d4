using Belbevo.Core.Calc;
using Belbevo.Core.Photometry;
using Rvt = Autodesk.Revit.DB;

namespace Belbevo.Core.Tests;

public class GlareRadiosityTests
{
    private static readonly Vec3 Down = new(0, 0, -1), C0 = new(1, 0, 0), Up = new(0, 0, 1);

    private static Polygon Rect(double w, double d) => new([[new(0, 0), new(w, 0), new(w, d), new(0, d)]]);

    private static PlacedFixture Downlight(double lumens, double x, double y, double z) =>
        new(new LambertianPhotometry(lumens), lumens, new Vec3(x, y, z), C0, Down);

    [Fact]
    public void Radiosity_WhiteRoomMatchesIntegratingSphere_BlackRoomGivesNothing()
    {
        var room = Rect(4, 4);
        List<PlacedFixture> fixtures = [Downlight(10000, 2, 2, 3)];
        var white = Radiosity.Solve(room, 0, 3, fixtures, 1, 0.5, 0.5, 0.5, 900);
        var black = Radiosity.Solve(room, 0, 3, fixtures, 1, 0, 0, 0, 900);

        Assert.InRange(white.PatchCount, 1, 900);
        // Esfera integradora: ρ·Φ / ((1 − ρ)·A_total) = 0.5·10000 / (0.5·80) = 125 lx.
        Assert.InRange(white.IndirectAt(new Vec3(2, 2, 0.8), Up), 125 * 0.7, 125 * 1.3);
        Assert.Equal(0, black.IndirectAt(new Vec3(2, 2, 0.8), Up), 9);
    }

    [Fact]
    public void Surfaces_FloorWallsAndCeiling_FloorUnderFixtureByInverseSquare()
    {
        var list = Surfaces.Calculate(Rect(5, 5), 0, 3, 1, [Downlight(10000, 2.5, 2.5, 3)], 1, 0, 0, 0, null, null);

        Assert.Equal([SurfaceKind.Work, SurfaceKind.Wall, SurfaceKind.Wall, SurfaceKind.Wall, SurfaceKind.Wall, SurfaceKind.Ceiling],
            list.Select(s => s.Kind));
        // Φ/π / h² = 10000/π/9 en la celda central; habitación negra: sin indirecto.
        Assert.Equal(10000 / Math.PI / 9, list[0].Lux[2, 2], 6);
        Assert.All(list.Where(s => s.Kind == SurfaceKind.Wall), w => Assert.True(w.Average > 0 && w.Normal.Dot(new Vec3(2.5, 2.5, 0) - w.Origin) > 0));
        Assert.Equal(0, list[^1].Average, 9);
    }

    [Fact]
    public void Glare_OneLuminaireMatchesHandCalculation()
    {
        // Observador en (1, 1, 1.2) mirando +X; luminaria difusa 0.6 × 0.6 m de 3000 lm en (5, 3, 2.8).
        // R = 4, T = 2, H = 1.6: L = 3000/π/0.36 = 2652.6 cd/m², ω = 0.005375 sr, σ = 32.63°, τ = 51.34°,
        // p = 2.461, Lb = (100/0.8)/π → UGR = 8·log10(0.25/Lb · L²ω/p²) = 12.75.
        var result = Glare.Calculate(Rect(12, 12), 0, 1.2, [Downlight(3000, 5, 3, 2.8)], 100, 0.8);

        var view = result.Views.Single(v => v.X == 1 && v.Y == 1 && v.Direction == new Vec3(1, 0, 0));
        Assert.Equal(12.75, view.Ugr, 2);
        Assert.True(result.Max >= view.Ugr);
        Assert.Equal($"UGR {result.Max:0.0}", result.Text);
        Assert.True(double.IsNaN(result.Views.Single(v => v.X == 1 && v.Y == 1 && v.Direction == new Vec3(-1, 0, 0)).Ugr));
    }

    [Fact]
    public void Glare_NothingInViewReadsBelowTen()
    {
        var result = Glare.Calculate(Rect(4, 4), 0, 1.2, [Downlight(3000, 2, 2, 1.0)], 100, 0.8);
        Assert.Equal(0, result.Max);
        Assert.Equal("UGR < 10", result.Text);
    }

    [Fact]
    public void Workstation_TaskAverageAgainstTarget()
    {
        // Luminaria a 100 m sobre la cubierta: Φ/π/d² = 100 lx casi uniformes, más 50 lx de indirecto.
        var desk = new Workstation(1, "Escritorio 160x80", 0, 0, 1.6, 0.8, 0.75);
        List<PlacedFixture> fixtures = [Downlight(Math.PI * 1e6, 0.8, 0.4, 100.75)];

        var ok = Workstations.Evaluate([desk], fixtures, 1, 50, 140, null, null).Single();
        var short_ = Workstations.Evaluate([desk], fixtures, 1, 50, 160, null, null).Single();

        Assert.Equal(150, ok.Average, 1);
        Assert.Equal(150, ok.SurroundAverage, 1);
        Assert.True(ok.Meets);
        Assert.False(short_.Meets);
    }

    [Theory]
    [InlineData("Escritorio ejecutivo 160x80", true)]
    [InlineData("Estación de trabajo doble", true)]
    [InlineData("Silla operativa", false)]
    [InlineData("Estacionamiento", false)]
    public void Workstation_TypeKeywords(string name, bool expected) => Assert.Equal(expected, Workstations.IsWorkstation(name));

    [Fact]
    public void Workstation_SurfaceSize()
    {
        Assert.True(Workstations.LooksLikeWorkSurface(1.6, 0.8, 0.75));
        Assert.False(Workstations.LooksLikeWorkSurface(1.6, 0.8, 2.1));
        Assert.False(Workstations.LooksLikeWorkSurface(6, 0.8, 0.75));
    }

    [Fact]
    public void Racks_AisleFacesOnly_VerticalIlluminance()
    {
        // Dos racks espalda con espalda; proyector a 100 m mirando +Y hacia la cara sur del primero:
        // Φ/π/d² = 100 lx más 20 lx de indirecto. Las caras enfrentadas entre sí no se evalúan.
        var a = new Rack(1, "Rack selectivo", new Box(0, 0, 0, 3, 1, 2));
        var b = new Rack(2, "Rack selectivo", new Box(0, 1.1, 0, 3, 2.1, 2));
        var flood = new PlacedFixture(new LambertianPhotometry(Math.PI * 1e6), Math.PI * 1e6, new Vec3(1.5, -100, 1), C0, new Vec3(0, 1, 0));

        var faces = Racks.Evaluate([a, b], [flood], 0, 1, 20, null, new Obstructions([a.Box, b.Box]), 0.5);

        Assert.Equal(2, faces.Count);
        var south = faces.Single(f => f.Rack == a);
        Assert.Equal(new Vec3(0, -1, 0), south.Normal);
        Assert.Equal(120, south.Average, 0);
        Assert.Equal(20, faces.Single(f => f.Rack == b).Average, 6);
    }

    [Fact]
    public void Racks_Detection()
    {
        Assert.True(Racks.IsRack("Rack selectivo 2.7 m", new Box(0, 0, 0, 2.7, 1.0, 6)));
        Assert.False(Racks.IsRack("Soporte bracket", new Box(0, 0, 0, 2.7, 1.0, 6)));
        Assert.False(Racks.IsRack("Estantería baja", new Box(0, 0, 0, 2.7, 1.0, 1.0)));
    }

    [Fact]
    public void ZoneBuilder_TwoSeparateClustersGiveTwoZones()
    {
        var points = new List<ZonePoint>();
        foreach (double ox in new[] { 0.0, 20.0 })
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    points.Add(new ZonePoint(ox + 2 * i, 2 * j, 7, 11));
        points.Add(new ZonePoint(0, 0, 7, 12));

        var zones = ZoneBuilder.Build(points);

        var same = zones.Where(z => z.TypeKey == 11).OrderBy(z => z.MinX).ToList();
        Assert.Equal(2, same.Count);
        Assert.Equal((-1.0, -1.0, 5.0, 5.0), (same[0].MinX, same[0].MinY, same[0].MaxX, same[0].MaxY));
        Assert.Equal((19.0, -1.0, 25.0, 5.0), (same[1].MinX, same[1].MinY, same[1].MaxX, same[1].MaxY));
        Assert.Single(zones, z => z.TypeKey == 12);
        Assert.Equal(36, same[0].ToPolygon().Area, 6);
    }

    [Fact]
    public void Zones_RebuiltAfterRoadFlag_ReadTheirOwnObjects()
    {
        // Two types, one cluster each: zones Z1 (type A) and Z2 (type B), ids -1 and -2.
        var doc = new Rvt.Document();
        var level = doc.Add(new Rvt.Level { Name = "N1" });
        var family = doc.Add(new Rvt.Family { FamilyPlacementType = Rvt.FamilyPlacementType.OneLevelBased });
        foreach (var (name, ox) in new[] { ("A", 0.0), ("B", 30.0) })
        {
            var symbol = doc.Add(new Rvt.FamilySymbol { Name = name, FamilyName = "Lum", Family = family, Category = new(Rvt.BuiltInCategory.OST_LightingFixtures) });
            for (int i = 0; i < 6; i++)
                doc.Add(new Rvt.FamilyInstance { Symbol = symbol, LevelId = level.Id, Category = symbol.Category,
                    Location = new Rvt.LocationPoint(new Rvt.XYZ((ox + 2 * (i % 3)) / 0.3048, 2 * (i / 3) / 0.3048, 2.8 / 0.3048)) });
        }
        var uiapp = new Autodesk.Revit.UI.UIApplication(new()) { ActiveUIDocument = new(doc) };
        var vm = new Belbevo.Revit.UI.MainVm(new Belbevo.Revit.Model.RevitSession(uiapp, doc)) { Kind = Belbevo.Revit.Model.RoomKind.Zone };
        var oldZ1 = vm.StationsFor(vm.Rooms.Single(r => r.Data.Id == -1));

        vm.FixtureTypes.Single(t => t.Name.EndsWith('A')).IsRoad = true;

        var newZ1 = vm.Rooms.Single(r => r.Data.Id == -1);
        Assert.Equal(29, newZ1.Data.Boundary.MinX, 6);
        Assert.NotSame(oldZ1, vm.StationsFor(newZ1));
    }
}
