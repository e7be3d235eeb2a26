using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;



namespace auto
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    /// 

    
    public class Game1 : Microsoft.Xna.Framework.Game

        
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        bool ganar = false;
        bool elcoche = true;

        Texture2D cielo;       
        /// <summary>
        /// The car starts at 50 and moves in steps of 10, so its X stays on 50, 60, 70, … which the
        /// exact comparisons below depend on.
        /// </summary>
        Vector2 pcoche = new Vector2(50, 480);
        Texture2D auto;
        Texture2D girasol;
        Vector2 pgirasol = new Vector2(650, 480);
        Texture2D meteorito;
        Vector2 pmeteorito = new Vector2(300, 10);
        Vector2 pmeteorito2 = new Vector2(600, 10);
         //Valor para e girasol
        int contador = 0;
        int puntos = 0;





        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
			// The 990x540 window frames the fixed positions used in Update.
			graphics.PreferredBackBufferHeight = 540;
			graphics.PreferredBackBufferWidth = 990;
            Content.RootDirectory = "Content";
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
			cielo = Content.Load<Texture2D>("cielotodo.png");
            auto = Content.Load<Texture2D>("auto.png");
            girasol = Content.Load<Texture2D>("girasol.png");
            meteorito = Content.Load<Texture2D>("meteorito.png");
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {

            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed || Keyboard.GetState().IsKeyDown(Keys.Escape))
                Exit();
            KeyboardState estado = Keyboard.GetState();

           
            // The sunflower moves only once contador changes, on the frame after a catch. After a
            // reset contador 0 sends it back to its first X of 650.
            if (contador == 0)
            {
                pgirasol.X = 650;
            }
            if (contador == 1)
            {
                pgirasol.X = 550;

            }
            if (contador == 2)
            {
                pgirasol.X = 450;
            }
            if (contador == 3)
            {
                pgirasol.X = 500;
            }

            // The background is picked from the score on every frame. Scores above 10 keep the
            // last background.
            if (puntos == 1)
            {
                cielo = Content.Load<Texture2D>("cielotodo1.png");
            }
            if (puntos == 2)
            {
                cielo = Content.Load<Texture2D>("cielotodo2.png");
            }
            if (puntos == 3)
            {
                cielo = Content.Load<Texture2D>("cielotodo3.png");
            }
            if (puntos == 4)
            {
                cielo = Content.Load<Texture2D>("cielotodo4.png");
            }
            if (puntos == 5)
            {
                cielo = Content.Load<Texture2D>("cielotodo5.png");
            }
            if (puntos == 6)
            {
                cielo = Content.Load<Texture2D>("cielotodo6.png");
            }
            if (puntos == 7)
            {
                cielo = Content.Load<Texture2D>("cielotodo7.png");
            }
            if (puntos == 8)
            {
                cielo = Content.Load<Texture2D>("cielotodo8.png");
            }
            if (puntos == 9)
            {
                cielo = Content.Load<Texture2D>("cielotodo9.png");
            }
            if (puntos == 10)
            {
                cielo = Content.Load<Texture2D>("cielotodo10.png");
            }
            // The first meteor falls 10 per frame from Y 10, so it lands exactly on 600 after 59
            // frames.
            pmeteorito.Y = pmeteorito.Y + 10;
            
            // This runs after the score backgrounds, so the hit background wins while the meteor
            // overlaps the car. Once elcoche is false the car no longer responds to A or D.
            if (Colision())
            {
                cielo = Content.Load<Texture2D>("cielotodop.png");
				elcoche = false;
            }
            if (pmeteorito.Y == 600)
            {
                pmeteorito.Y = 10;
                // The meteor shifts 50 right per fall: 300, 350, 400, 450, then 500 is sent back
                // to 100.
                pmeteorito.X = pmeteorito.X + 50;
            }
            if (pmeteorito.X == 500)
            {
                pmeteorito.X = 100;
            }
            pmeteorito2.Y = pmeteorito2.Y + 10;
            // The second meteor first reaches 500 after 49 steps, then restarts from 0. Its X goes
            // 600, 550, … 100, and 50 is sent back to 600.
            if (pmeteorito2.Y == 500)
            {
                pmeteorito2.Y = 0;
                pmeteorito2.X = pmeteorito2.X - 50;
            }
            if (pmeteorito2.X == 50)
            {
				pmeteorito2.X = 600;
            }
         
            
            if (ganar)
            {
               pmeteorito.X = 1000;
               pmeteorito2.X = -1000;
            }
			
			if(elcoche)
			{
	            if (estado.IsKeyDown(Keys.A))
	            {
	                pcoche.X = pcoche.X - 10;
	            }
	            if (estado.IsKeyDown(Keys.D))
	            {
	                pcoche.X = pcoche.X + 10;
	            }
			}
			
            // This needs exact equality. It holds because every sunflower X (650, 550, 450, 500)
            // lies on the car's grid of 10. Points are added on each frame the positions match.
            if (pcoche.X == pgirasol.X)
            {
                contador++;
                puntos++;
            }
            if (pcoche.X < 50)
            {
                pcoche.X = 50;
            }//sino, al llegar al borde pasa al otro lado
            // Exact equality works because 800 lies on the car's grid of 10. Reaching it puts the
            // car back at the left edge.
            if (pcoche.X == 800)
            {
              pcoche.X = 50;
          	}
            // This wraps the sunflower cycle after four catches. The check runs after the
            // increment, so contador is never 4 at the top of Update.
            if (contador == 4)
            {
                contador = 0;
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);

			// Sprites are drawn in call order, so the background comes first and the sunflower
			// last, on top.
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

			spriteBatch.Draw(cielo,Vector2.Zero, Color.White);
			
			spriteBatch.Draw(meteorito,pmeteorito, Color.White);
            spriteBatch.Draw(meteorito, pmeteorito2, Color.White);
           spriteBatch.Draw(auto,pcoche, Color.White);            
            spriteBatch.Draw(girasol, pgirasol, Color.White);
            spriteBatch.End();
            base.Draw(gameTime);
        }

		protected bool Colision()
        {
            // The boxes use fixed sizes, not the texture sizes. Only the first meteor is tested,
            // so the second one never stops the car.
            Rectangle atropello = new Rectangle((int)pmeteorito.X,(int)pmeteorito.Y,64,89);
            Rectangle coche = new Rectangle((int)pcoche.X, (int)pcoche.Y, 64, 48);
            
            return atropello.Intersects(coche);
        }
    }
}
