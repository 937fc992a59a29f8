/* Stand-in for SixStarResponse's auxiliary game plugin RDE_Auxiliary.asi, built as
 * libRDE_Auxiliary.asi.so so that Mono finds it for the name "RDE_Auxiliary.asi". It carries the
 * exports the mod imports (Memory.cs, BlipManager.cs, VehicleSetController.cs,
 * NativeOverrides/NativeOverrideControl.cs) with their declared signatures: a managed bool is a 4-byte
 * BOOL (int32_t), an enum an int, a long 64 bits, an IntPtr a pointer.
 * It keeps the plain state the plugin keeps for the mod: the player's wanted score (the game's own: the
 * stand-in game sets it with each wanted level it applies, through SetPlayerWantedScore), the suppressed
 * dispatch types, blip control and the suppressed blip hashes and pointers, the token of the
 * connected mod, the vehicle set the mod last answered the game's dispatch with and the pilot it named
 * (TestGetLastVehicleSetHash shows the set), and the queues of dispatch entities and roadblocks (empty
 * unless a test fills them through TestPushDispatchEntity and TestPushRoadblock). Ped groups are formed as
 * the game forms them, from one to eight peds, and kept nowhere. There is no game here: the other exports
 * that would act on the game's internals (native addresses and hash translation, the script thread, tasks
 * for peds, searchlights, model overrides for the game's scripts, spawning through the game's dispatch) do
 * nothing and return zero or false. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* A small set of values (dispatch types, blip hashes, blip pointers). */
typedef struct { int64_t *items; size_t count, cap; } set;

static int set_find(const set *s, int64_t v)
{
	for (size_t i = 0; i < s->count; i++)
		if (s->items[i] == v) return (int)i;
	return -1;
}

static int set_add(set *s, int64_t v)
{
	if (set_find(s, v) >= 0) return 1;
	if (s->count == s->cap) {
		size_t cap = s->cap ? s->cap * 2 : 16;
		int64_t *more = realloc(s->items, cap * sizeof *more);
		if (!more) return 0;
		s->items = more;
		s->cap = cap;
	}
	s->items[s->count++] = v;
	return 1;
}

static int set_remove(set *s, int64_t v)
{
	int i = set_find(s, v);
	if (i < 0) return 0;
	s->items[i] = s->items[--s->count];
	return 1;
}

static uint32_t set_clear(set *s)
{
	uint32_t n = (uint32_t)s->count;
	s->count = 0;
	return n;
}

static int32_t wanted_score;
static set suppressed_dispatch, suppressed_blip_hashes, suppressed_blip_pointers;
static int32_t blip_control;
static int64_t last_token, connected_token;
static unsigned ui_ticks;
static int32_t last_vehicle_set_hash, next_helicopter_pilot;

/* Matches Memory.DispatchEntity. */
typedef struct { int32_t Handle, DispatchType, VehicleHandle, TagHash; } DispatchEntity;
static DispatchEntity *dispatch_queue;
static size_t dispatch_count, dispatch_cap;

/* Matches Memory.AuxRoadblockData: positions are four floats, the fourth unused. */
typedef struct {
	uint8_t isSpikeStrip, numPeds, numVehs, numObjs;
	int32_t Peds[4], Vehicles[4], Objects[5], Target;
	float DistanceToTarget, CenterPosition[4], SpawnPoints[24];
	int32_t VehicleSetHash;
} Roadblock;
static Roadblock **roadblock_queue;
static size_t roadblock_count, roadblock_cap;

/* Wanted score */

int32_t GetPlayerWantedScore(void)
{
	pthread_mutex_lock(&lock);
	int32_t v = wanted_score;
	pthread_mutex_unlock(&lock);
	return v;
}

void SetPlayerWantedScore(int32_t score)
{
	pthread_mutex_lock(&lock);
	wanted_score = score;
	pthread_mutex_unlock(&lock);
}

/* Dispatch types: the second argument true suppresses the type, false lets the game dispatch it again. */

int32_t SetDispatchTypeSuppressed(int32_t type, int32_t suppressed)
{
	pthread_mutex_lock(&lock);
	int ok = suppressed ? set_add(&suppressed_dispatch, type) : (set_remove(&suppressed_dispatch, type), 1);
	pthread_mutex_unlock(&lock);
	return ok;
}

int32_t IsDispatchTypeSuppressed(int32_t type)
{
	pthread_mutex_lock(&lock);
	int v = set_find(&suppressed_dispatch, type) >= 0;
	pthread_mutex_unlock(&lock);
	return v;
}

/* Whether the game's own dispatch service of this type is switched on (game scripts switch services off, e.g.
   in missions); suppression by the mod is a separate list. The plain game never switches a service off. */
int32_t IsDispatchTypeEnabled(int32_t type)
{
	(void)type;
	return 1;
}

/* Blips */

int32_t SetBlipControlEnabled(int32_t enabled)
{
	pthread_mutex_lock(&lock);
	blip_control = enabled != 0;
	pthread_mutex_unlock(&lock);
	return 1;
}

int32_t IsBlipControlEnabled(void)
{
	pthread_mutex_lock(&lock);
	int32_t v = blip_control;
	pthread_mutex_unlock(&lock);
	return v;
}

int32_t SuppressBlipsForHash(int32_t hash)
{
	pthread_mutex_lock(&lock);
	int ok = set_add(&suppressed_blip_hashes, hash);
	pthread_mutex_unlock(&lock);
	return ok;
}

/* True if the hash was suppressed. */
int32_t UnsuppressBlipsForHash(int32_t hash)
{
	pthread_mutex_lock(&lock);
	int ok = set_remove(&suppressed_blip_hashes, hash);
	pthread_mutex_unlock(&lock);
	return ok;
}

int32_t ClearBlipSuppressionList(void)
{
	pthread_mutex_lock(&lock);
	set_clear(&suppressed_blip_hashes);
	pthread_mutex_unlock(&lock);
	return 1;
}

int32_t SuppressBlipsForPointer(void *ptr)
{
	pthread_mutex_lock(&lock);
	int ok = ptr != NULL && set_add(&suppressed_blip_pointers, (int64_t)(intptr_t)ptr);
	pthread_mutex_unlock(&lock);
	return ok;
}

/* Returns how many pointers were in the list. */
uint32_t ClearBlipPointerSuppressionList(void)
{
	pthread_mutex_lock(&lock);
	uint32_t n = set_clear(&suppressed_blip_pointers);
	pthread_mutex_unlock(&lock);
	return n;
}

/* The plugin calls this once per frame of the game's UI; the mod hooks it to run code there. The
 * stand-in has no UI frame that calls it. */
void OncePerUiTick(void)
{
	pthread_mutex_lock(&lock);
	ui_ticks++;
	pthread_mutex_unlock(&lock);
}

/* Connection: each connect gives a new token; disconnecting with the current token ends the connection. */

int64_t ConnectSSR(void)
{
	pthread_mutex_lock(&lock);
	connected_token = ++last_token;
	pthread_mutex_unlock(&lock);
	return connected_token;
}

void DisconnectSSR(int64_t token)
{
	pthread_mutex_lock(&lock);
	if (token != 0 && token == connected_token) connected_token = 0;
	pthread_mutex_unlock(&lock);
}

/* Queues */

/* Takes the oldest queued dispatch entity into *entity; false when the queue is empty. */
int32_t GetNextDispatchEntity(DispatchEntity *entity)
{
	pthread_mutex_lock(&lock);
	int ok = entity != NULL && dispatch_count > 0;
	if (ok) {
		*entity = dispatch_queue[0];
		memmove(dispatch_queue, dispatch_queue + 1, --dispatch_count * sizeof *dispatch_queue);
	}
	pthread_mutex_unlock(&lock);
	return ok;
}

/* Takes the oldest queued roadblock; NULL when the queue is empty. The caller hands it back to ReleaseStructure. */
Roadblock *GetNextRoadblock(void)
{
	pthread_mutex_lock(&lock);
	Roadblock *roadblock = NULL;
	if (roadblock_count > 0) {
		roadblock = roadblock_queue[0];
		memmove(roadblock_queue, roadblock_queue + 1, --roadblock_count * sizeof *roadblock_queue);
	}
	pthread_mutex_unlock(&lock);
	return roadblock;
}

/* Frees a structure this plugin handed out (type 1 is a roadblock). */
void ReleaseStructure(void *structure, int32_t type)
{
	(void)type;
	free(structure);
}

/* Vehicle sets: the set the mod last gave the game's dispatch (the game tags what it spawns from it with this
   hash), and the pilot model for the next helicopter; returns the pilot it replaces. */

void SetLastVehicleSetHash(int32_t hash)
{
	pthread_mutex_lock(&lock);
	last_vehicle_set_hash = hash;
	pthread_mutex_unlock(&lock);
}

uint32_t SetNextHelicopterPilot(int32_t hash)
{
	pthread_mutex_lock(&lock);
	uint32_t old = (uint32_t)next_helicopter_pilot;
	next_helicopter_pilot = hash;
	pthread_mutex_unlock(&lock);
	return old;
}

/* For tests only, not an export of the plugin: what the game's dispatch would queue for the mod. */

int32_t TestPushDispatchEntity(int32_t handle, int32_t dispatchType, int32_t vehicleHandle, int32_t tagHash)
{
	pthread_mutex_lock(&lock);
	int ok = 1;
	if (dispatch_count == dispatch_cap) {
		size_t cap = dispatch_cap ? dispatch_cap * 2 : 16;
		DispatchEntity *more = realloc(dispatch_queue, cap * sizeof *more);
		if (more) {
			dispatch_queue = more;
			dispatch_cap = cap;
		} else ok = 0;
	}
	if (ok) dispatch_queue[dispatch_count++] = (DispatchEntity){ handle, dispatchType, vehicleHandle, tagHash };
	pthread_mutex_unlock(&lock);
	return ok;
}

/* For tests only: a roadblock the game's dispatch set up around one vehicle and one ped (0 for none), centred at x, y, z
   and built from the vehicle set with that hash. */
int32_t TestPushRoadblock(int32_t vehicle, int32_t ped, float x, float y, float z, int32_t vehicleSetHash)
{
	Roadblock *roadblock = calloc(1, sizeof *roadblock);
	if (!roadblock) return 0;
	roadblock->numVehs = vehicle != 0;
	roadblock->Vehicles[0] = vehicle;
	roadblock->numPeds = ped != 0;
	roadblock->Peds[0] = ped;
	roadblock->CenterPosition[0] = x;
	roadblock->CenterPosition[1] = y;
	roadblock->CenterPosition[2] = z;
	roadblock->VehicleSetHash = vehicleSetHash;
	pthread_mutex_lock(&lock);
	if (roadblock_count == roadblock_cap) {
		size_t cap = roadblock_cap ? roadblock_cap * 2 : 16;
		Roadblock **more = realloc(roadblock_queue, cap * sizeof *more);
		if (more) {
			roadblock_queue = more;
			roadblock_cap = cap;
		}
	}
	int ok = roadblock_count < roadblock_cap;
	if (ok) roadblock_queue[roadblock_count++] = roadblock;
	pthread_mutex_unlock(&lock);
	if (!ok) free(roadblock);
	return ok;
}

/* For tests only: the vehicle set the mod last answered the game's dispatch with, 0 before any. */
int32_t TestGetLastVehicleSetHash(void)
{
	pthread_mutex_lock(&lock);
	int32_t v = last_vehicle_set_hash;
	pthread_mutex_unlock(&lock);
	return v;
}

/* For tests only: the token of the connected mod, 0 when none is connected. */
int64_t TestGetConnectedToken(void)
{
	pthread_mutex_lock(&lock);
	int64_t v = connected_token;
	pthread_mutex_unlock(&lock);
	return v;
}

/* Forms a group of the peds, the first leading, as the game does: one to eight peds, none of them missing. */
int32_t CreatePedGroup(void **peds, uint32_t count)
{
	if (peds == NULL || count < 1 || count > 8) return 0;
	for (uint32_t i = 0; i < count; i++)
		if (peds[i] == NULL) return 0;
	return 1;
}

/* What acts on the game's internals: nothing to act on here. */

int32_t AddSearchlightInfo(void *parameters) { (void)parameters; return 0; }
int32_t ApplySearchlightInfoToModel(int32_t modelHash, int32_t searchlightIndex) { (void)modelHash; (void)searchlightIndex; return 0; }
int32_t ReplaceSearchlightInfo(int32_t searchlightIndex, void *parameters) { (void)searchlightIndex; (void)parameters; return 0; }
int32_t SpawnDispatchVehicleForPlayer(int32_t hash) { (void)hash; return 0; }
int32_t SpawnDispatchVehicleForPlayerEx(int32_t hash, int32_t dispatchType) { (void)hash; (void)dispatchType; return 0; }
void CreateOrderForPed(void *ped) { (void)ped; }
void CreateBasicManagerTaskForPed(void *ped) { (void)ped; }
void CreateMoreBasicManagerTaskForPed(void *ped) { (void)ped; }
void ClearGetEntityModelScripts(void) { }
void AddGetEntityModelEntry(int32_t script, int32_t from, int32_t to) { (void)script; (void)from; (void)to; }
void AddModelManagementEntry(int32_t script, int32_t from, int32_t count, int32_t *to) { (void)script; (void)from; (void)count; (void)to; }
void ClearModelManagementEntries(void) { }
void AddIsEntityModelEntry(int32_t script, int32_t from, int32_t count, int32_t *to) { (void)script; (void)from; (void)count; (void)to; }
void ClearIsEntityModelEntries(void) { }
void *GetNativeAddress(uint64_t hash) { (void)hash; return NULL; }
int64_t GetActiveThread(void) { return 0; }
/* With no table of the game's versions, a hash stands for itself. */
uint64_t TranslateHash(uint64_t hash) { return hash; }
