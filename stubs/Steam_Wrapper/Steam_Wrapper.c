/* Stand-in replacement for the Steam_Wrapper.dll bridge to Steam, written from this project's callers
   (003 CSteamAchievements.cs). Stats, achievements and leaderboard scores live in memory for the run;
   results are delivered through the callbacks from RunCallbacks, as Steam does. No overlay, no network. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <pwd.h>

#define EXPORT __attribute__((visibility("default")))
typedef void (*Callback)(void);
/* Steam SDK layout; must match 003's LeaderboardEntry_t */
typedef struct { uint64_t m_steamIDUser; int32_t m_nGlobalRank, m_nScore, m_cDetails; uint64_t m_hUGC; } LeaderboardEntry_t;
typedef struct { char *name; int32_t i; float f; double count, length; } Stat;
typedef struct { char *name; int achieved, unstored; } Achievement;
typedef struct { char *name; int hasScore; LeaderboardEntry_t entry; } Board;
enum { EV_STATS_RECEIVED, EV_STATS_STORED, EV_ACHIEVEMENT_STORED, EV_UPLOAD, EV_DOWNLOAD };
typedef struct Event { int type, board, value, details, request, offset; struct Event *next; } Event;

static Callback s_statsReceived, s_statsStored, s_achievementStored, s_entriesDownloaded;
static Stat *s_stats; static int s_statCount;
static Achievement *s_achs; static int s_achCount;
static Board *s_boards; static int s_boardCount;
static LeaderboardEntry_t *s_downloaded; static int s_downloadedCount, s_maxEntries;
static Event *s_head, *s_tail;

static uint64_t UserID(void) { return 76561197960265728ULL + getuid(); }

static const char *UserName(void)
{
	const char *n = getenv("USER");
	struct passwd *pw;
	if (!n || !*n) n = getenv("LOGNAME");
	if ((!n || !*n) && (pw = getpwuid(getuid()))) n = pw->pw_name;
	return n ? n : "";
}

/* The marshaller frees returned strings with free(). */
static char *ReturnString(const char *s) { return strcpy(malloc(strlen(s) + 1), s); }

static Stat *FindStat(const char *name, int create)
{
	for (int k = 0; k < s_statCount; k++) if (!strcmp(s_stats[k].name, name)) return &s_stats[k];
	if (!create) return NULL;
	s_stats = realloc(s_stats, ++s_statCount * sizeof(Stat));
	s_stats[s_statCount - 1] = (Stat){ strdup(name), 0, 0, 0, 0 };
	return &s_stats[s_statCount - 1];
}

static Achievement *FindAchievement(const char *name, int create)
{
	for (int k = 0; k < s_achCount; k++) if (!strcmp(s_achs[k].name, name)) return &s_achs[k];
	if (!create) return NULL;
	s_achs = realloc(s_achs, ++s_achCount * sizeof(Achievement));
	s_achs[s_achCount - 1] = (Achievement){ strdup(name), 0, 0 };
	return &s_achs[s_achCount - 1];
}

static int FindBoard(const char *name)
{
	for (int k = 0; k < s_boardCount; k++) if (!strcmp(s_boards[k].name, name)) return k;
	return -1;
}

static void Queue(Event e)
{
	Event *p = malloc(sizeof(Event));
	*p = e; p->next = NULL;
	if (s_tail) s_tail->next = p; else s_head = p;
	s_tail = p;
}

EXPORT int Initialise(Callback statsReceived, Callback statsStored, Callback achievementStored, Callback entriesDownloaded,
	const char **leaderboardNames, int leaderboardCount, int maxLeaderboardEntries)
{
	s_statsReceived = statsReceived; s_statsStored = statsStored;
	s_achievementStored = achievementStored; s_entriesDownloaded = entriesDownloaded;
	s_boards = calloc(leaderboardCount, sizeof(Board));
	for (s_boardCount = 0; s_boardCount < leaderboardCount; s_boardCount++)
		s_boards[s_boardCount].name = strdup(leaderboardNames[s_boardCount]);
	s_maxEntries = maxLeaderboardEntries;
	s_downloaded = calloc(maxLeaderboardEntries, sizeof(LeaderboardEntry_t));
	Queue((Event){ EV_STATS_RECEIVED });
	return 1;
}

/* Kept per user as the best score; this run has one user, so each board holds at most one entry. */
EXPORT void UploadLeaderboardScore(const char *name, int value, const int *scoreDetails, int cScoreDetailsCount)
{
	Queue((Event){ EV_UPLOAD, FindBoard(name), value, cScoreDetailsCount });
}

/* request: 0 global (ranks from offset + 1), 1 around the user (from the user's rank + offset), 2 friends. */
EXPORT void DownloadLeaderboardEntries(const char *leaderboardName, int eLeaderboardData, int offset)
{
	Queue((Event){ EV_DOWNLOAD, FindBoard(leaderboardName), 0, 0, eLeaderboardData, offset });
}

EXPORT void PopulateLeaderboardEntry(LeaderboardEntry_t *destinationEntry, int entryNumber)
{
	if (entryNumber >= 0 && entryNumber < s_downloadedCount) *destinationEntry = s_downloaded[entryNumber];
}

EXPORT void ActivateOverlay(const char *dialogName) { }
EXPORT int IsOverlayEnabled(void) { return 0; }
EXPORT int IsOverlayActive(void) { return 0; }

EXPORT uint64_t GetAppID(void)
{
	const char *id = getenv("SteamAppId");
	return id ? strtoull(id, NULL, 10) : 0;
}

EXPORT char *GetFriendName(uint64_t ulFriendID) { return ReturnString(ulFriendID == UserID() ? UserName() : "[unknown]"); }

EXPORT void GetStatInt(const char *statName, int32_t *nValue)
{
	Stat *s = FindStat(statName, 0);
	if (s) *nValue = s->i;
}

EXPORT void GetStatFloat(const char *statName, float *fValue)
{
	Stat *s = FindStat(statName, 0);
	if (s) *fValue = s->f;
}

/* Display text comes from Steam's store; without it the caller's own text stays in the buffer. */
EXPORT void GetAchievementDisplayAttribute(const char *achID, const char *attributeType, char *attribute) { }

EXPORT void GetAchievement(const char *achID, int32_t *pbAchieved)
{
	Achievement *a = FindAchievement(achID, 0);
	*pbAchieved = a && a->achieved;
}

EXPORT void SetStatInt(const char *statName, int nValue) { FindStat(statName, 1)->i = nValue; }
EXPORT void SetStatFloat(const char *statName, float fValue) { FindStat(statName, 1)->f = fValue; }

EXPORT void UpdateAvgRateStat(const char *statName, float flCountThisSession, double dSessionLength)
{
	Stat *s = FindStat(statName, 1);
	s->count += flCountThisSession;
	s->length += dSessionLength;
	if (s->length > 0) s->f = (float)(s->count / s->length);
}

EXPORT int SetAchievement(const char *achID)
{
	Achievement *a = FindAchievement(achID, 1);
	if (!a->achieved) a->achieved = a->unstored = 1;
	return 1;
}

EXPORT int StoreStats(void)
{
	Queue((Event){ EV_STATS_STORED });
	for (int k = 0; k < s_achCount; k++)
		if (s_achs[k].unstored) { s_achs[k].unstored = 0; Queue((Event){ EV_ACHIEVEMENT_STORED }); }
	return 1;
}

static void Download(Event *e)
{
	Board *b = e->board >= 0 ? &s_boards[e->board] : NULL;
	int first = e->request == 1 ? (b && b->hasScore ? b->entry.m_nGlobalRank : 1) + e->offset : e->offset + 1;
	if (first < 1) first = 1;
	s_downloadedCount = 0;
	if (b && b->hasScore && s_maxEntries > 0 && first <= b->entry.m_nGlobalRank && b->entry.m_nGlobalRank < first + s_maxEntries)
		s_downloaded[s_downloadedCount++] = b->entry;
}

EXPORT void RunCallbacks(void)
{
	Event *last = s_tail;
	int done = !last;
	while (!done && s_head)
	{
		Event *e = s_head;
		Callback cb = NULL;
		done = e == last;
		if (!(s_head = e->next)) s_tail = NULL;
		if (e->type == EV_STATS_RECEIVED) cb = s_statsReceived;
		else if (e->type == EV_STATS_STORED) cb = s_statsStored;
		else if (e->type == EV_ACHIEVEMENT_STORED) cb = s_achievementStored;
		else if (e->type == EV_DOWNLOAD) { Download(e); cb = s_entriesDownloaded; }
		else if (e->board >= 0)
		{
			Board *b = &s_boards[e->board];
			if (!b->hasScore || e->value > b->entry.m_nScore)
				b->entry = (LeaderboardEntry_t){ UserID(), 1, e->value, e->details, ~0ULL };
			b->hasScore = 1;
		}
		free(e);
		if (cb) cb();
	}
}

EXPORT void Shutdown(void)
{
	while (s_head) { Event *e = s_head; s_head = e->next; free(e); }
	s_tail = NULL;
	s_statsReceived = s_statsStored = s_achievementStored = s_entriesDownloaded = NULL;
}
