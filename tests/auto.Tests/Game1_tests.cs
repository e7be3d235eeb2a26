/*
 * Drives Game1 one frame at a time with simulated keys and reads its private fields by reflection.
 * Keys go into MonoGame's static key list before a run of frames and are removed after it. The
 * test checks the pmeteorito and pcoche positions, a point scored when the car reaches the
 * sunflower, and the sunflower's move. It also checks that the car no longer moves once a meteor
 * hits it.
 */
using System.Collections.Generic;
using System.Reflection;
using auto;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace auto.Tests
{
    public class Game1_tests
    {
        // MonoGame's DesktopGL keyboard state reads the keys held from this list.
        static readonly List<Keys> s_keys = (List<Keys>)typeof(Keyboard)
            .GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Reads a non-public instance field by name; a wrong name makes GetField return null and
        /// the call throw.
        /// </summary>
        static T field<T>(Game1 game, string name)
        {
            return (T)typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
        }

        /// <summary>
        /// The keys are cleared after the frames, so none stays held into the next call.
        /// </summary>
        static void frames(Game1 game, int count, params Keys[] held)
        {
            s_keys.AddRange(held);
            for (int i = 0; i < count; i++)
                game.RunOneFrame();
            s_keys.Clear();
        }

        [Fact]
        public void Meteors_fall_the_car_catches_the_sunflower_and_stops_once_hit()
        {
            using (Game1 game = new Game1())
            {
                // Not tied to a fixed step, so each RunOneFrame call updates the game itself.
                game.IsFixedTimeStep = false;
                frames(game, 1, Keys.D);
                // After one frame pmeteorito is at (300, 20) and the car's X is 60.
                Assert.Equal(new Vector2(300, 20), field<Vector2>(game, "pmeteorito"));
                Assert.Equal(60f, field<Vector2>(game, "pcoche").X);

                frames(game, 58, Keys.D);
                Assert.Equal(new Vector2(350, 10), field<Vector2>(game, "pmeteorito"));
                Assert.Equal(0, field<int>(game, "puntos"));

                frames(game, 1, Keys.D);
                // At frame 60 the car's X is 650 and a point is scored.
                Assert.Equal(650f, field<Vector2>(game, "pcoche").X);
                Assert.Equal(1, field<int>(game, "puntos"));
                frames(game, 1);
                Assert.Equal(550f, field<Vector2>(game, "pgirasol").X);
                // ContentManager caches loads, so the same texture instance proves cielo came from
                // the content pipeline.
                Assert.Same(game.Content.Load<Texture2D>("cielotodo1.png"), field<Texture2D>(game, "cielo"));

                // Driving back left, the car meets a falling meteor on the way.
                for (int i = 0; i < 600 && field<bool>(game, "elcoche"); i++)
                    frames(game, 1, Keys.A);
                // The loop ends once elcoche turns false, and the assert proves that happened
                // within 600 frames.
                Assert.False(field<bool>(game, "elcoche"));
                float x = field<Vector2>(game, "pcoche").X;
                Assert.True(x > 50);
                // After the hit, neither D nor A moves the car from x.
                frames(game, 3, Keys.D);
                Assert.Equal(x, field<Vector2>(game, "pcoche").X);
                frames(game, 3, Keys.A);
                Assert.Equal(x, field<Vector2>(game, "pcoche").X);
            }
        }
    }
}
