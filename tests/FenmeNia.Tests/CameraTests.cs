/*
 * Checks that Camera's search for a new target returns, and keeps target 0, when none of the given
 * Characters is active, and that NormaliseDistance pulls a desired distance of 10.5 back to the 10
 * passed to the constructor.
 */
using System.Threading.Tasks;
using FenmeNia.Entities.Cameras;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;
using Xunit;

public class CameraTests
{
    [Fact]
    public async Task TrackingCameraKeepsItsTargetWhenNoPlayerIsActive()
    {
        // Every player is out, as after all are eliminated.
        Character[] players = { new Character(), new Character(), new Character() };
        Camera camera = new Camera(players[0], 0, 10, Vector3.Zero, Vector3.Zero);

        Task search = Task.Run(() => camera.SelectNewTarget(players));
        // The five-second delay turns an endless search into a failed assertion instead of a hung
        // test run.
        Assert.Same(search, await Task.WhenAny(search, Task.Delay(5000)));
        Assert.Equal(0, camera.TargetID);
    }

    [Fact]
    public void CameraDistanceSettlesOnTheUserDistance()
    {
        Camera camera = new Camera(new Character(), 0, 10, Vector3.Zero, Vector3.Zero);
        camera.desiredCameraDistance = 10.5f;

        camera.NormaliseDistance();
        Assert.Equal(10f, camera.desiredCameraDistance);
    }
}
