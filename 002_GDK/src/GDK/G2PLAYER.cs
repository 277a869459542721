/*
 * Classifies player commands by the numeric range of COMMAND_AND_SPEED and also groups the
 * player's related enums. The static predicates depend entirely on how that enum's values are laid
 * out, so renumbering or reordering its members changes what each predicate returns.
 */
namespace GDK
{
    public struct G2PLAYER
    {
        /// <summary>
        /// Any nonzero value below COMMAND_MOVE counts as play, so both directions pass: BACK_SLOW
        /// (-1) and PLAY_FASTEST (5) return true, while NONE (0) and MOVE_TO_FIRST (1000001) return
        /// false.
        /// </summary>
        public static bool is_command_play(COMMAND_AND_SPEED command)
        {
            return command != COMMAND_AND_SPEED.NONE && command < COMMAND_AND_SPEED.COMMAND_MOVE;
        }
        public static bool is_command_play_forward(COMMAND_AND_SPEED command)
        {
            return command == COMMAND_AND_SPEED.PLAY_SLOW || command == COMMAND_AND_SPEED.PLAY_NORMAL || command == COMMAND_AND_SPEED.PLAY_FAST || command == COMMAND_AND_SPEED.PLAY_FASTER || command == COMMAND_AND_SPEED.PLAY_FASTEST;
        }
        public static bool is_command_play_backward(COMMAND_AND_SPEED command)
        {
            return command == COMMAND_AND_SPEED.BACK_SLOW || command == COMMAND_AND_SPEED.BACK_NORMAL || command == COMMAND_AND_SPEED.BACK_FAST || command == COMMAND_AND_SPEED.BACK_FASTER || command == COMMAND_AND_SPEED.BACK_FASTEST;
        }
        /// <summary>
        /// True for the three fastest speeds in either direction; slow and normal speeds in both
        /// directions return false.
        /// </summary>
        public static bool is_command_play_key(COMMAND_AND_SPEED command)
        {
            return command == COMMAND_AND_SPEED.PLAY_FAST || command == COMMAND_AND_SPEED.PLAY_FASTER || command == COMMAND_AND_SPEED.PLAY_FASTEST || command == COMMAND_AND_SPEED.BACK_FAST || command == COMMAND_AND_SPEED.BACK_FASTER || command == COMMAND_AND_SPEED.BACK_FASTEST;
        }
        /// <summary>
        /// The strict comparisons exclude the marker values themselves: COMMAND_MOVE (1000000)
        /// gives false and RELOAD_RECENT (1000007) gives true. is_command_search applies the same
        /// rule to the next block.
        /// </summary>
        public static bool is_command_move(COMMAND_AND_SPEED command)
        {
            return COMMAND_AND_SPEED.COMMAND_MOVE < command && command < COMMAND_AND_SPEED.COMMAND_SEARCH;
        }
        public static bool is_command_search(COMMAND_AND_SPEED command)
        {
            return COMMAND_AND_SPEED.COMMAND_SEARCH < command && command < COMMAND_AND_SPEED.COMMAND_SPECIAL;
        }
        public enum AUDIO_PLAY
        {
            NO, ALL, ASSOCIATED_ONLY
        }
        public enum COMMAND_AND_SPEED
        {
            NONE = 0,
            /// <summary>
            /// Backward speeds count up from -5 to BACK_SLOW at -1, so the sign gives the direction
            /// and the magnitude gives the speed, mirroring PLAY_SLOW (1) through PLAY_FASTEST (5).
            /// </summary>
            BACK_FASTEST = -5,
            BACK_FASTER,
            BACK_FAST,
            BACK_NORMAL,
            BACK_SLOW,
            PLAY_SLOW = 1,
            PLAY_NORMAL,
            PLAY_FAST,
            PLAY_FASTER,
            PLAY_FASTEST,
            COMMAND_MOVE = 1000000,
            MOVE_TO_FIRST,
            MOVE_TO_LAST,
            MOVE_TO_SPOT,
            PREV_STEP,
            NEXT_STEP,
            RELOAD_CURRENT,
            RELOAD_RECENT,
            COMMAND_SEARCH = 2000000,
            MOTION_SEARCH,
            COMMAND_SPECIAL = 3000000,
            ROLLBACK
        }
        public enum OUT_OF_SCOPE
        {
            BEGIN_OF_SCOPE = 0,
            BEGIN_OF_SCOPE_PLAYED,
            END_OF_SCOPE_PLAYED,
            END_OF_SCOPE
        }
        public enum PLAYER_ERROR
        {
            HANG_ON_FAILED = 0,
            BANK_UPDATED,
            CONNECTION_LOST,
            UNKNOWN
        }
        public enum PRECISION
        {
            KEY = 0,
            FRAME,
            TEXT_IN,
            EVENT,
            HOUR,
            MINUTE,
            SECOND,
            TICK,
            TICK_SECOND
        }
    }
}
