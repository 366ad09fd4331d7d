/*
 * Stand-in for the host engine's coroutines, state machine, virtual buttons and autotiler.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Monocle
{
    /// <summary>
    /// A yielded float waits that long, null waits a frame, and a yielded IEnumerator runs to its
    /// end before the one that yielded it goes on.
    /// </summary>
    public class Coroutine : Component
    {
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;
        public bool RemoveOnComplete;
        public bool Finished { get; private set; }

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false)
        {
            RemoveOnComplete = removeOnComplete;
            enumerators.Push(functionCall);
        }

        public Coroutine(bool removeOnComplete = true) : base(false, false)
        {
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update()
        {
            if (waitTimer > 0f)
            {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            while (enumerators.Count > 0)
            {
                IEnumerator now = enumerators.Peek();
                bool running = now.MoveNext();
                if (enumerators.Count == 0 || enumerators.Peek() != now)
                {
                    // Replaced or cancelled while it ran (a state coroutine setting its own state).
                    return;
                }
                if (!running)
                {
                    enumerators.Pop();
                    continue;
                }
                if (now.Current is IEnumerator inner)
                {
                    enumerators.Push(inner);
                    continue;
                }
                if (now.Current is float wait)
                {
                    waitTimer = wait;
                }
                else if (now.Current is int seconds)
                {
                    waitTimer = seconds;
                }
                return;
            }
            Active = false;
            Finished = true;
            if (RemoveOnComplete)
            {
                RemoveSelf();
            }
        }

        public void Replace(IEnumerator functionCall)
        {
            Active = true;
            Finished = false;
            waitTimer = 0f;
            enumerators.Clear();
            enumerators.Push(functionCall);
        }

        public void Cancel()
        {
            Active = false;
            Finished = true;
            waitTimer = 0f;
            enumerators.Clear();
        }
    }

    /// <summary>
    /// Setting State starts that state's coroutine; it is ignored while Locked.
    /// </summary>
    public class StateMachine : Component
    {
        private int state;
        private readonly Func<IEnumerator>[] coroutines;
        private readonly Coroutine currentCoroutine = new Coroutine(false);
        public bool Locked;

        public StateMachine(int maxStates = 26) : base(true, false)
        {
            coroutines = new Func<IEnumerator>[maxStates];
        }

        public int State
        {
            get => state;
            set
            {
                if (Locked || state == value)
                {
                    return;
                }
                state = value;
                if (coroutines[state] != null)
                {
                    currentCoroutine.Replace(coroutines[state]());
                }
                else
                {
                    currentCoroutine.Cancel();
                }
            }
        }

        /// <summary>
        /// Takes only a coroutine per state; Monocle's SetCallbacks also takes update, begin and
        /// end callbacks, and its Update sets State from the update callback's return value, none
        /// of which exists here.
        /// </summary>
        public void SetCallbacks(int state, Func<IEnumerator> coroutine)
        {
            coroutines[state] = coroutine;
        }

        public override void Update()
        {
            if (currentCoroutine.Active)
            {
                currentCoroutine.Update();
            }
        }

        public static implicit operator int(StateMachine machine)
        {
            return machine.state;
        }
    }

    public class VirtualButton
    {
        public bool Pressed { get; set; }
    }

    public class Autotiler
    {
        public class Generated
        {
            public TileGrid TileGrid;
        }

        /// <summary>
        /// Returns an empty grid of 8 by 8 pixel tiles with no textures chosen and ignores id; the
        /// game's autotiler fills the grid from the tileset for that id.
        /// </summary>
        public Generated GenerateBox(char id, int tilesX, int tilesY)
        {
            return new Generated { TileGrid = new TileGrid(8, 8, tilesX, tilesY) };
        }

        public bool TryGetCustomDebris(out string path, char tiletype)
        {
            path = null;
            return false;
        }
    }
}
