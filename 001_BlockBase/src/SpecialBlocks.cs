/*
 * Keeps a pool of short-lived projectiles and particles, each stored as one instance vertex
 * holding its launch position, velocity, start time, a random factor and a packed integer code, so
 * its motion is worked out from elapsed time instead of being stepped every frame. LoadContent
 * must run first: it fills the per-type speed, lifetime and gravity tables that the factory
 * methods read, creates the instance buffer and hands the tables to the effect. Factories build
 * vertices that Add_Parallel appends to a CPU array. Update_Parallel runs after
 * CopyGameTimeBeforeUpdate_Parallel: it lets the projectile logic and a lifetime test drop
 * entries, compacts the array and uploads it. Draw then renders one cube instance per uploaded
 * entry.
 */
namespace BlockBase {
  using CS = Maximinus;
  using System;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;
  using Maximinus;
  using BlockData;

  public class SpecialBlocks {

    /// <summary>
    /// GPU copy of the live prefix of VertexDataArray, rewritten whole with Discard on each upload.
    /// </summary>
    private static DynamicVertexBuffer VertexBuffer;
    /// <summary>
    /// Per-instance record; the field order must match the offsets in the static constructor's
    /// declaration (0, 12, 24, 28, 32, so 36 bytes in all), and reordering or adding fields breaks
    /// that layout.
    /// </summary>
    public struct Vertex : IVertexType {
      /// <summary>
      /// Per-type tables indexed by the 4-bit type code, hence 16 slots; all are zero until
      /// LoadContent fills them, so factories give zero speed and the gravity ratio divides by a
      /// zero lifetime before then.
      /// </summary>
      public static readonly float[] LifeTimes;
      public static readonly float[] Speeds;
      public static readonly float[] Gravitys;
      /// <summary>
      /// Each member's value is stored in the low four bits of Info and indexes the tables, so
      /// every member must stay below 16.
      /// </summary>
      public enum Type { CannonProjectile, ParticleExplodingBlock, ParticleProjTrail, MachineGunProjectile, BuilderProjectile, ParticleShoot, ParticleEmitter, ParticleTracks,
                         ParticleProjTrailWhite,
                        }
      public Vector3 InitialPosition;
      public Vector3 InitialVelo;
      /// <summary>
      /// Integer code kept in a float: bits 0-3 hold the type, bits 4-7 a random value or colour
      /// code, and higher bits a shooter index, block data or more random bits, depending on the
      /// factory. A float holds integers exactly only up to 2^24, so packed values must stay under
      /// that.
      /// </summary>
      public float Info;
      public float StartTime;
      /// <summary>
      /// Emitters multiply elapsed time by it; exploding blocks, shoot and track particles get a
      /// caller-supplied or random ratio here.
      /// </summary>
      public float RandomFactor;

      public static readonly VertexDeclaration VertexDeclaration;

      /// <summary>
      /// Example: Info = 3 + (5 &lt;&lt; 4) + (2 &lt;&lt; 8) = 595 gives 595 &amp; 15 = 3
      /// (MachineGunProjectile) here and 595 &gt;&gt; 8 = 2 as the shooter index.
      /// </summary>
      public int UnpackType{get{return (int)Info & 15;}}
      public Vector3 ComputePositionWithGameTime(float gameTimeUnpaused) {
	      float time = gameTimeUnpaused - StartTime;
	      return ComputePositionWithElapsedTime(time);
      }
      /// <summary>
      /// Only cannon shells, machine-gun rounds and emitter particles have a CPU-side position;
      /// every other type reaches the throw.
      /// </summary>
      public Vector3 ComputePositionWithElapsedTime(float time) {
        int typeInteger = UnpackType;
	      Type type = (Type)typeInteger;
        switch (type) {
          case Type.CannonProjectile:
            return ComputePositionProjWithGravity(InitialPosition, InitialVelo, time, typeInteger);
        case Type.MachineGunProjectile:
          // Straight-line motion minus half the streak length along the heading, which cancels the
          // forward offset added at creation, so at time 0 this returns the jittered spawn point.
          return InitialPosition + InitialVelo * time - Vector3.Normalize(InitialVelo) * HalfLengthMGproj;
        case Type.ParticleEmitter:
          // Scaling time by RandomFactor (0.5 to 2 from NewParticleEmitter) makes each particle
          // run along the same arc at its own rate.
          return ComputePositionProjWithGravity(InitialPosition, InitialVelo, time*RandomFactor, typeInteger);

        }
        throw new NotSupportedException();
      }
      /// <summary>
      /// Straight-line motion plus a drop growing with the square of the fraction of lifetime
      /// elapsed, reaching the full Gravitys value at end of life. Cannon example: speed 200,
      /// lifetime 10, gravity 2500; at t = 1 the shell has gone 200 units along its direction and
      /// dropped 0.1² × 2500 = 25.
      /// </summary>
      public static Vector3 ComputePositionProjWithGravity(Vector3 InitialPosition, Vector3 InitialVelo, float time, int typeInteger) {
        var posLinear = InitialPosition+InitialVelo * time;
        float ratioTimeForGravity = time/LifeTimes[typeInteger];
        return posLinear + Vector3.Down * (float)Math.Pow(ratioTimeForGravity,2) * Gravitys[typeInteger];
      }
      VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }

      /// <summary>
      /// Stamps the current time as start time, for factories that take no time from the caller.
      /// </summary>
      private Vertex(Vector3 initialPos, Vector3 initialVelo, float info, float randomFactor):this(initialPos, initialVelo,info, randomFactor, (float)Updates.Time.CurrentTime){
      }
      private Vertex(Vector3 initialPos, Vector3 initialVelo, float info, float randomFactor, float startTime) {
        InitialPosition = initialPos;
        InitialVelo = initialVelo;
        Info = info;
        StartTime = startTime;
        RandomFactor = randomFactor;
      }
      /// <summary>
      /// A unit direction gives 200 units per second; the shooter index is packed from bit 8 up.
      /// </summary>
      public static Vertex NewCannonProjectile(Vector3 initialPosition, Vector3 initialDirection, float startTime, int shooterLocalIndex) {
        return new Vertex(initialPosition, initialDirection * Speeds[(int)Type.CannonProjectile], PackInfoCollidableProjectile(Type.CannonProjectile, shooterLocalIndex)
          , 0, startTime);
      }
      /// <summary>
      /// Normalize times Length rebuilds the offset, so velocity is the offset times 4 divided by
      /// the 1.98 lifetime: a 10-unit offset gives about 20.2 units per second. The colour code
      /// fills bits 4-7 and must be below 16; a random 0-7 goes into bits 8-10.
      /// </summary>
      public static Vertex NewBuilderProjectile(Vector3 initialPosition, Vector3 finalPosition, byte colorCode, float startTime) {
        var veloNotNorm = finalPosition - initialPosition;
        var normVelo = veloNotNorm.Length();
        return new Vertex(initialPosition, Vector3.Normalize(veloNotNorm) * normVelo * 4/LifeTimes[(int)Type.BuilderProjectile]
          ,PackInfoBuilderProjectile(Type.BuilderProjectile, colorCode), 0);
      }
      public static Vertex NewExplodingBlock(Point3D blockPos, Vector3 explosionDir, Block.Type blockType, float randomFactor, byte shading, int smallParticleCode) {
        // The added vector always has an upward part of 1 to 3 and horizontal pushes with the same
        // signs as the given X and Z, so fragments fly up and outward; a zero X or Z gets no push
        // on that axis.
        explosionDir = Vector3.Normalize(explosionDir + new Vector3(Utils.RandomBetween(0, 0.5f) * Math.Sign(explosionDir.X), Utils.RandomBetween(1, 3), Utils.RandomBetween(0, 0.5f) * Math.Sign(explosionDir.Z)));
        // Small particles leave at half speed, 60 instead of 120 units per second.
        if (smallParticleCode > 0)
          explosionDir *= 0.5f;
        // Spawns at the block's centre, half a unit in from its corner coordinate.
        return new Vertex(blockPos.ToVector3 + Vector3.One*0.5f, explosionDir * Speeds[(int)Type.ParticleExplodingBlock], PackInfoExploding(blockType,shading,smallParticleCode), randomFactor);
      }
      public static Vertex NewParticleProjTrail(Vector3 pos, Vector3 velo, bool isSpecialWhite) {
        velo = velo * Speeds[(int)Type.ParticleProjTrail];
        // The trail speed is 1, so the incoming velocity is kept, then each axis gets a random
        // value doubled.
        velo += new Vector3(Utils.RandomBetween(-1, 1), Utils.RandomBetween(-1, 1), Utils.RandomBetween(-1, 1))*2;
        return new Vertex(pos,velo, PackInfo(isSpecialWhite? Type.ParticleProjTrailWhite : Type.ParticleProjTrail), 0); 
      }
      public static Vertex NewParticleEmitter(Vector3 pos) {
        // Mostly upward with sideways jitter of a random value times 0.3 on X and Z, scaled by the
        // emitter speed of 100.
        var randomDirJittering = Vector3.Up + Vector3.UnitX * Utils.RandomBetween(-1, 1)*0.3f + Vector3.UnitZ * Utils.RandomBetween(-1, 1)*0.3f;
        return new Vertex(pos, randomDirJittering * Speeds[(int)Type.ParticleEmitter], PackInfo(Type.ParticleEmitter), Utils.RandomBetween(0.5f,2f)); 
      }
      /// <summary>
      /// Places the round half its streak length ahead of pos along its heading, plus a random
      /// offset in the plane of the orientation's Left and Up axes.
      /// </summary>
      private static Vector3 MachineGunInitPos_WithOffsetForwardAndRandom(Vector3 pos, Matrix veloOrientation) {
        var randomDirJittering = (veloOrientation.Left * Utils.RandomBetween(-1, 1) + veloOrientation.Up * Utils.RandomBetween(-1, 1))*0.3f;
        return pos
          + veloOrientation.Forward * HalfLengthMGproj
          + randomDirJittering;
      }
      public static Vertex NewMachineGunProjectile(Vector3 initPos, Matrix veloOrientation, float startTime, int shooterLocalIndex) {
        return new Vertex(MachineGunInitPos_WithOffsetForwardAndRandom(initPos, veloOrientation), veloOrientation.Forward * Speeds[(int)Type.MachineGunProjectile], PackInfoCollidableProjectile(Type.MachineGunProjectile, shooterLocalIndex)
          , 0, startTime);
      }

      /// <summary>
      /// A random 0-15 shifted into bits 4-7, e.g. 9 becomes 144.
      /// </summary>
      private static int RandomFactorOffseted {
        get {
          return Utils.Random.Next(16) << 4;
        }
      }
      /// <summary>
      /// Builder, shoot and track types have their own packing and reach the throw here.
      /// </summary>
      private static float PackInfo(Type type) {
        switch (type) {
          case Type.CannonProjectile:
          case Type.ParticleExplodingBlock:
          case Type.ParticleProjTrail:
        case Type.MachineGunProjectile:
        case Type.ParticleProjTrailWhite:
            return (int)type + RandomFactorOffseted;
          case Type.ParticleEmitter:  //random stocké autre part
            return (int)type;
        }
        throw new NotSupportedException();
      }
      private static float PackInfoCollidableProjectile(Type type, int shooterLocalIndex) {
        // The shooter index sits above the type and random nibble, from bit 8 up.
        return PackInfo(type) + (shooterLocalIndex << 8);
      }
      /// <summary>
      /// Truncates to a byte, so an index above 255 comes back wrapped.
      /// </summary>
      public byte UnpackCollidableProjectileShooterLocalIndex{ get { return (byte)(((int)Info) >> 8); } }
      private static float PackInfoBuilderProjectile(Type type, byte colorCode) {
        return (int)type + (colorCode << 4) + (Utils.Random.Next(8) << 8);
      }
      private static float PackInfoExploding(Block.Type blockType, byte shading, int smallParticleCode) {
        // Layout: type in bits 0-3, random in 4-7, block type in 8-11, small-particle code in
        // 12-15, shading in 16-23; block type and particle code must each fit in four bits.
        return PackInfo(Type.ParticleExplodingBlock) + ((int)blockType << 8) + (smallParticleCode<<12) + (shading<<16);
      }
      public static Vertex NewParticleShoot(Vector3 pos, Vector3 velocity) {
        // Info is the bare type code with no random bits; the spread comes from RandomFactor, a
        // Lerp of RandomRatio between 0.8 and 1.
        return new Vertex(pos, velocity, (float)Type.ParticleShoot, Microsoft.Xna.Framework.MathHelper.Lerp(0.8f, 1, Maximinus.Utils.RandomRatio));
      }
      public static Vertex NewParticleTracks(Vector3 pos, Vector3 veloDirNotNormalized, Block.Type color) {
        // The Block.Type value is packed from bit 4 up as a colour code; normalising the direction
        // fixes the speed at the table's 20 units per second.
        return new Vertex(pos, Vector3.Normalize(veloDirNotNormalized)*Speeds[(int)Type.ParticleTracks], (float)Type.ParticleTracks + ((int)color << 4), Utils.RandomRatio);
      }


      /// <summary>
      /// Sizes the tables to the 16 codes a 4-bit type field can hold and declares the layout:
      /// start position and velocity as position usages 1 and 2, then Info, StartTime and
      /// RandomFactor as blend weights 0-2.
      /// </summary>
      static Vertex() {
        LifeTimes = new float[16];
        Speeds = new float[16];
        Gravitys = new float[16];
        var elements = new VertexElement[5] {
						            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 1),
						            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Position, 2),
						            new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 0),
                        new VertexElement(28, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 1),
                        new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.BlendWeight, 2)
              };
        VertexDeclaration = new VertexDeclaration(elements);
      }
    }

    /// <summary>
    /// Instances present in the GPU buffer; can lag vertexCount until the next upload in
    /// Update_Parallel.
    /// </summary>
    public static int DrawnVertexCount;
    /// <summary>
    /// Set when the CPU array changed since the last successful upload; stays set after a failed
    /// SetData, so the next update tries again.
    /// </summary>
    static bool dirtyVB = false;
    private static int MaxCount;
    /// <summary>
    /// Add_Parallel drops vertices once the buffer's 10000 slots are taken.
    /// </summary>
    public static bool CanAdd { get { return vertexCount < MaxCount;}}
    private static Vertex[] VertexDataArray;
    private static int vertexCount;
    public static ModelMeshPart BlockModel;
    private static VertexBufferBinding[] VertexBufferBindings;

    private static EffectTechnique SpecialBlockTechnique;
    private static float HalfLengthMGproj;
    public static float CannonProjTimeNeededToMoveOneBlock = 0;
    public static void LoadContent() {
      // The CPU array and MaxCount follow this buffer's size.
      VertexBuffer = new DynamicVertexBuffer(LevelData.Device, Vertex.VertexDeclaration, 10000, BufferUsage.WriteOnly);
      MaxCount = VertexBuffer.VertexCount;
      VertexDataArray = new Vertex[MaxCount];
      vertexCount = 0;
      BlockModel = Maximinus.MaximinusGame.Instance.Content.Load<Model>("Models/Block").Meshes[0].MeshParts[0];
      VertexBufferBindings = Drawing3D_V2.CreateVertexBufferBinding(BlockModel.VertexBuffer, VertexBuffer);
      SpecialBlockTechnique = Draws.Effect.Techniques["SpecialBlock"];


      // These arrays are only sent to the effect; types LoadType leaves out keep zero vectors.
      var Colors = new Vector3[16];
      var Scales = new Vector3[16];
      // Must run before the effect parameters are set and before any factory reads Speeds or
      // LifeTimes.
      LoadType(Vertex.Type.CannonProjectile, Colors, Scales);
      LoadType(Vertex.Type.ParticleExplodingBlock, Colors, Scales);
      LoadType(Vertex.Type.ParticleProjTrail, Colors, Scales);
      LoadType(Vertex.Type.ParticleProjTrailWhite, Colors, Scales);
      LoadType(Vertex.Type.MachineGunProjectile, Colors, Scales);
      LoadType(Vertex.Type.BuilderProjectile, Colors, Scales);
      LoadType(Vertex.Type.ParticleShoot, Colors, Scales);
      LoadType(Vertex.Type.ParticleTracks, Colors, Scales);
      LoadType(Vertex.Type.ParticleEmitter, Colors, Scales);
      Draws.Effect.Parameters["ColorsSpecialBlocks"].SetValue(Colors);
      Draws.Effect.Parameters["ScalesSpecialBlocks"].SetValue(Scales);
      Draws.Effect.Parameters["GravitysSpecialBlocks"].SetValue(Vertex.Gravitys);
      Draws.Effect.Parameters["LifeTimesSpecialBlocks"].SetValue(Vertex.LifeTimes);
      VertexBufferBindings[1].VertexBuffer.SetData(VertexDataArray, 0, 1);
      LevelData.Device.SetVertexBuffers(VertexBufferBindings);
      LevelData.Device.SetVertexBuffers(null);

      ParticleBlocks.LoadContent();
    }
    private static void LoadType(Vertex.Type type, Vector3[] colors, Vector3[] scales) {
      switch (type) {
        case Vertex.Type.CannonProjectile:
          colors[(int)Vertex.Type.CannonProjectile] = Color.Red.ToVector3();
          scales[(int)Vertex.Type.CannonProjectile] = Vector3.One * 2.5f;
          Vertex.Gravitys[(int)Vertex.Type.CannonProjectile] = 2500;
          Vertex.Speeds[(int)Vertex.Type.CannonProjectile] = 200;
          Vertex.LifeTimes[(int)Vertex.Type.CannonProjectile] = 10;
          // 1 / 200 = 0.005 seconds per block.
          CannonProjTimeNeededToMoveOneBlock = 1f / Vertex.Speeds[(int)Vertex.Type.CannonProjectile];
          break;
        case Vertex.Type.ParticleExplodingBlock:
          Vertex.LifeTimes[(int)Vertex.Type.ParticleExplodingBlock] = 1.2f;
          Vertex.Gravitys[(int)Vertex.Type.ParticleExplodingBlock] = 130f;
          Vertex.Speeds[(int)Vertex.Type.ParticleExplodingBlock] = 120f;
          scales[(int)Vertex.Type.ParticleExplodingBlock] = Vector3.One * 1;
          break;
        case Vertex.Type.ParticleEmitter:
          Vertex.LifeTimes[(int)Vertex.Type.ParticleEmitter] = 3;
          Vertex.Gravitys[(int)Vertex.Type.ParticleEmitter] = 400f;
          Vertex.Speeds[(int)Vertex.Type.ParticleEmitter] = 100f;
        break;
        case Vertex.Type.ParticleProjTrail:
      case Vertex.Type.ParticleProjTrailWhite:
          colors[(int)type] = Color.Red.ToVector3();
          Vertex.LifeTimes[(int)type] = 0.35f;
          Vertex.Gravitys[(int)type] = 0;
          Vertex.Speeds[(int)type] = 1;
          scales[(int)type] = Vector3.One * (type == Vertex.Type.ParticleProjTrailWhite? 3 : 1);
      break;
      case Vertex.Type.MachineGunProjectile:
        colors[(int)type] = Color.White.ToVector3();
        Vertex.LifeTimes[(int)type] = 5;
        Vertex.Gravitys[(int)type] = 0;
        Vertex.Speeds[(int)type] = 500;
        // The streak's Z length is the distance covered in one target frame at 500 units per
        // second, e.g. 500 × 1/60 ≈ 8.33 with a 60 Hz step, with 0.3 on X and Y; -Vector3.Forward
        // is +Z.
        scales[(int)type] = -Vector3.Forward * Vertex.Speeds[(int)type] * (float)MaximinusGame.Instance.TargetElapsedTime.TotalSeconds + (Vector3.Left + Vector3.Up) * 0.3f;
        // Half the streak length, about 4.17 in that example; the machine-gun factory adds it and
        // ComputePositionWithElapsedTime subtracts it.
        HalfLengthMGproj = (Math.Abs(scales[(int)type].Z))/2;
      break;
        case Vertex.Type.BuilderProjectile:
          Vertex.LifeTimes[(int)type] = 1.98f;
          Vertex.Gravitys[(int)type] = 0;
          scales[(int)type] = Vector3.One * 1.2f;
      break;
        case Vertex.Type.ParticleShoot:
          Vertex.LifeTimes[(int)type] = 0.3f;
          Vertex.Speeds[(int)type] = 20f;
      break;
        case Vertex.Type.ParticleTracks:
          Vertex.LifeTimes[(int)type] = 0.30f;
          Vertex.Gravitys[(int)type] = 3;
          Vertex.Speeds[(int)type] = 20f;
      break;
        // A type without a case here throws during LoadContent.
        default:
        throw new NotSupportedException();
      }
    }
 
    public static double GameTimeUnpausedPrevious = 0;
    public static double GameTimeUnpaused = 0;
    /// <summary>
    /// Empties the pool by count only; old entries are overwritten by later adds, and zeroing
    /// DrawnVertexCount stops them being drawn.
    /// </summary>
    public static void Reset_Serial() {
      vertexCount = 0; DrawnVertexCount=0;
    }
    /// <summary>
    /// Must run before Update_Parallel; the two times let the update skip when the unpaused clock
    /// has not advanced.
    /// </summary>
    public static void CopyGameTimeBeforeUpdate_Parallel() {
      GameTimeUnpausedPrevious = GameTimeUnpaused;
      GameTimeUnpaused = Updates.Time.CurrentTime;
    }
    static readonly string timerulerDraw = "D SPECIALS";
    static readonly string timerulerUpdateData = "U SPECIALS";
    static readonly string timerulerSetData = "SETDATA SPECIALS";
    public static void Update_Parallel() {
      // Nothing expires or is updated while the clock stands still.
      if (GameTimeUnpaused <= GameTimeUnpausedPrevious)
        return;
      MaximinusGame.Debug_TimeRuler_BeginMark(1, timerulerUpdateData, Color.Goldenrod);
      var writePos = 0; //on réutilise le VertDataBuffer, peut pas allouer on est trop gourmands à ce stade

      // In-place compaction keeping survivor order: with entries A, B, C and B dead, A stays at 0,
      // C moves to 1 and the count becomes 2.
      for (var readPos = 0; readPos < vertexCount; readPos++) {
        bool dead = LoadScreen.Transition > 0 || ((NetGame.IsNetworkGame && NetGame.State == NetGame.StateT.Loading));
        Vertex.Type type = (Vertex.Type)VertexDataArray[readPos].UnpackType;
        // The projectile update can request removal through dead, for example on a hit. Expired
        // lifetime is checked only if the update kept the entry.
        Projectile.UpdateThisProjectile_Parallel(type, ref VertexDataArray[readPos], out dead);
        //check de la durée de vie
        if (!dead) {
          // Compares unscaled time since StartTime with the lifetime, so an emitter particle with
          // RandomFactor 2 runs its arc twice as fast but still lives 3 seconds.
          dead = GameTimeUnpaused - VertexDataArray[readPos].StartTime > Vertex.LifeTimes[(int)type];
        }
        if (!dead) {
          if (writePos != readPos)
            VertexDataArray[writePos] = VertexDataArray[readPos];
          writePos++;
        } //sinon elle est delete...
      }
      dirtyVB |= vertexCount!=writePos; //vu que des events d'update on peut ne pas éditer le vertex buffer - en effet les particules eteignent des particules ce qui n'entraine pas de drawn
      if(dirtyVB)
        vertexCount = writePos;


      MaximinusGame.Debug_TimeRuler_EndMark(1, timerulerUpdateData);
      MaximinusGame.Debug_TimeRuler_BeginMark(1, timerulerSetData, Color.Red);
      if (dirtyVB) {
        // An empty pool zeroes the drawn count but leaves dirtyVB set, so the next update with
        // entries uploads them.
        if (vertexCount>0) {
          try {
            // If SetData throws, dirtyVB stays true and DrawnVertexCount keeps its previous count,
            // so the next update retries.
            VertexBuffer.SetData(VertexDataArray, 0, vertexCount, SetDataOptions.Discard);
            DrawnVertexCount = vertexCount;
						dirtyVB = false;
				  }catch (Exception) {
					}
        } else
          DrawnVertexCount = 0;
      }
					
      MaximinusGame.Debug_TimeRuler_EndMark(1, timerulerSetData);
    }
    public static void Add_Parallel(Vertex vertex) {
      // When full, the vertex is dropped without telling the caller; CanAdd tells beforehand.
      if (CanAdd) {
        VertexDataArray[vertexCount++] = vertex;
        // The new instance is drawn only after the next Update_Parallel uploads it.
        dirtyVB = true;
      }
    }
    public static void Draw(Effect Effect) {
      Effect.Parameters["TimeUnpaused"].SetValue((float)Updates.Time.CurrentTime);

      // A local copy gives this draw one count even if the update changes the field meanwhile.
      var drawnVertexCount = DrawnVertexCount;
      if (drawnVertexCount == 0)
        return;
      MaximinusGame.Debug_TimeRuler_BeginMark(timerulerDraw, Color.Gold);

      LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;
      Effect.CurrentTechnique = SpecialBlockTechnique; 
      Effect.CurrentTechnique.Passes[0].Apply();
      LevelData.Device.Indices = BlockModel.IndexBuffer;
      try {
        LevelData.Device.SetVertexBuffers(VertexBufferBindings);
        // Draws the cube's 36 vertices as 12 triangles once per instance, the instance data coming
        // from the second binding; a device exception skips this draw.
        LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12, drawnVertexCount);
      }catch(Exception) {
			}
      MaximinusGame.Debug_TimeRuler_EndMark(timerulerDraw);
    }


  }
}
